/*
 * Finds the storage bus, such as USB or SATA, behind a drive letter. GetDriveBusType opens the
 * volume device and sends IOCTL_STORAGE_QUERY_PROPERTY through DeviceIoControl to request the
 * standard device descriptor. It then reads BusType from the returned structure. The enums and
 * structs mirror the Win32 storage declarations that the call fills.
 */
using System;
using System.Runtime.InteropServices;
using System.IO;

namespace ExternalMusicLibrary
{
	public enum IoControlCode : uint
	{
		IOCTL_STORAGE_QUERY_PROPERTY = 0x2D1400
	}

	public class Win32API_GetDriveBusType
	{
		public enum STORAGE_BUS_TYPE
		{
			/// <summary>
			/// Values run in sequence from zero, so members must stay in this order to match the
			/// codes the driver returns.
			/// </summary>
			BusTypeUnknown = 0x00,
			BusTypeScsi,
			BusTypeAtapi,
			BusTypeAta,
			BusType1394,
			BusTypeSsa,
			BusTypeFibre,
			BusTypeUsb,
			BusTypeRAID,
			BusTypeiScsi,
			BusTypeSas,
			BusTypeSata,
			BusTypeSd,
			BusTypeMmc,
			BusTypeMax,
			BusTypeMaxReserved = 0x7F
		}

		public struct STORAGE_DEVICE_DESCRIPTOR
		{
			public uint Version;
			public uint Size;
			public char DeviceType;
			public char DeviceTypeModifier;
			public byte RemovableMedia;
			public byte CommandQueueing;
			public uint VendorIdOffset;
			public uint ProductIdOffset;
			public uint ProductRevisionOffset;
			public uint SerialNumberOffset;
			public STORAGE_BUS_TYPE BusType;
			public uint RawPropertiesLength;
			public IntPtr RawDeviceProperties;
		}

		public enum STORAGE_PROPERTY_ID
		{
			StorageDeviceProperty = 0,
			StorageAdapterProperty
		}

		public enum STORAGE_QUERY_TYPE
		{
			PropertyStandardQuery = 0,
			PropertyExistsQuery,
			PropertyMaskQuery,
			PropertyQueryMaxDefined
		}

		public struct STORAGE_PROPERTY_QUERY
		{
			public STORAGE_PROPERTY_ID PropertyId;
			public STORAGE_QUERY_TYPE QueryType;
			public IntPtr AdditionalParameters;
		};

		[DllImport("kernel32.dll", SetLastError = false)]
		public static extern int DeviceIoControl(uint hDevice, uint dwIoControlCode, ref STORAGE_PROPERTY_QUERY lpInBuffer, int nInBufferSize, IntPtr lpOutBuffer,
			int nOutBufferSize, ref uint lpbytesReturned, int lpOverlapped);

		[DllImport("kernel32.dll")]
		public static extern uint CreateFile(string lpFileName, uint dwDesiredAccess, uint dwShareMode, int lpSecurityAttributes, uint dwCreationDisposition,
			uint dwFlagsAndAttributes, int hTemplateFile);

		[DllImport("kernel32.dll")]
		public static extern bool CloseHandle(IntPtr handle);

		public static STORAGE_BUS_TYPE GetDriveBusType(DriveInfo drive)
		{
			STORAGE_BUS_TYPE storageBusType = STORAGE_BUS_TYPE.BusTypeUnknown;
			// Only the first character of the drive name is used: a drive named C:\ is opened as
			// \\.\C:.
			string deviceName = @"\\.\" + drive.Name.ToCharArray()[0] + ":";
			// Zero desired access is enough for this query. The share mode Read|Write equals 3 and
			// FileMode.Open equals 3, which line up with the Win32 share-read|share-write and
			// open-existing values.
			uint handle = CreateFile(deviceName, 0, (uint)(FileAccess.Read | FileAccess.Write), 0, (uint)FileMode.Open, 0, 0);

			// A failed CreateFile returns -1 as the handle, and the result then stays
			// BusTypeUnknown.
			if ((int)handle != -1)
			{
				STORAGE_PROPERTY_QUERY prop = new STORAGE_PROPERTY_QUERY();
				uint bytesWritten = 0;

				prop.PropertyId = STORAGE_PROPERTY_ID.StorageDeviceProperty;
				prop.QueryType = STORAGE_QUERY_TYPE.PropertyStandardQuery;
				IntPtr buffer = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(STORAGE_DEVICE_DESCRIPTOR)));

				// DeviceIoControl returns nonzero on success; on failure the bus type stays
				// unknown.
				if (DeviceIoControl(handle, (uint)IoControlCode.IOCTL_STORAGE_QUERY_PROPERTY, ref prop, Marshal.SizeOf(prop), buffer, Marshal.SizeOf(typeof(STORAGE_DEVICE_DESCRIPTOR)), ref bytesWritten, 0) != 0)
				{
					STORAGE_DEVICE_DESCRIPTOR devDesc = (STORAGE_DEVICE_DESCRIPTOR)Marshal.PtrToStructure(buffer, typeof(STORAGE_DEVICE_DESCRIPTOR));

					storageBusType = devDesc.BusType;
				}

				Marshal.FreeHGlobal(buffer);
				CloseHandle((IntPtr)handle);
			}

			return storageBusType;
		}
	}
}
