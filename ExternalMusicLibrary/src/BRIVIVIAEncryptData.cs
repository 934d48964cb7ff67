/*
 * Transforms a byte buffer into an output buffer of the same length and back. Each byte is mixed
 * with its right neighbour and a repeating 16-byte key, and the inverse rebuilds the bytes from
 * the end toward the start.
 */
namespace ExternalMusicLibrary
{
    class BRIVIVIAEncryptData
    {
        private static readonly byte[] KEY = {0x00,0x00,0x00,0x00,0x00,0x00,0x00,
                                 0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00};

        /// <summary>
        /// Output byte i is input[i] XOR input[i+1] XOR KEY[i % 16]. It returns false and writes
        /// nothing when either buffer is null, the input is empty or the lengths differ.
        /// </summary>
        public static bool EncryptMemToMem(byte[] inputBuffer, byte[] outBuffer)
        {
            if (inputBuffer == null || outBuffer == null || inputBuffer.Length <= 0 || 
                inputBuffer.Length != outBuffer.Length)
            {
                return false;
            }
            
            int iIndex = 0;
            for (int iCurr = 0; iCurr < inputBuffer.Length; iCurr++)
            {
                iIndex = iCurr % KEY.Length;
                if (iCurr < (inputBuffer.Length - 1))
                {
                    outBuffer[iCurr] = (byte)((byte)(inputBuffer[iCurr] ^ inputBuffer[(iCurr + 1)]) ^ KEY[iIndex]);
                }
                else //last
                {                    
                    // The last byte has no neighbour, so it is copied unchanged and becomes the
                    // starting point for decryption.
                    outBuffer[iCurr] = inputBuffer[iCurr];
                }
            }
            return true;
        }

        public static bool DecryptMemToMem(byte[] inputBuffer, byte[] outBuffer)
        {
            if (inputBuffer == null || outBuffer == null || inputBuffer.Length <= 0 || 
                inputBuffer.Length != outBuffer.Length)
            {
                return false;
            }

            int iIndex = 0;
            // Walking backward is required: out[i+1] already holds the recovered byte, so XOR with
            // it and the key undoes the forward step.
            for (int iCurr = (inputBuffer.Length - 1); iCurr >= 0; iCurr--)
            {                
                iIndex = iCurr % KEY.Length;
                if (iCurr < (inputBuffer.Length - 1))
                {
                    outBuffer[iCurr] = ((byte)((byte)(inputBuffer[iCurr] ^ outBuffer[(iCurr + 1)]) ^ KEY[iIndex]));
                }
                else //last
                {
                    outBuffer[iCurr] = inputBuffer[iCurr];
                }
            }
            return true;
        }
    }
}
