using System;
using System.Runtime.InteropServices;

namespace IPod.IPhoneSupport
{
	/// <summary>
	/// A device handle as the mobile-device library hands it out: one pointer, passed by value.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct AMDevicePtr
	{
		public IntPtr ptr;
	}

	/// <summary>
	/// An AFC connection as the library lays it out. Only read back whole, never looked into.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct afc_connection
	{
	}

	/// <summary>
	/// A notification subscription. Only handed over, never looked into.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct AMDeviceNotification
	{
	}

	/// <summary>
	/// What the library passes to the notification callback: the device and what happened to it.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct AMDeviceNotificationCallbackInfo
	{
		public AMDevicePtr dev_ptr;
		public NotificationMessage msg;
	}

	public enum NotificationMessage
	{
		Connected = 1,
		Disconnected = 2,
		Unknown = 3
	}

	/// <summary>
	/// A device in DFU or recovery mode. The callbacks read nothing of it.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct AMRecoveryDevice
	{
	}

	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
	public delegate void DeviceNotificationCallback(ref AMDeviceNotificationCallbackInfo callback_info);

	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
	public delegate void DeviceRestoreNotificationCallback(ref AMRecoveryDevice callback_info);

	[StructLayout(LayoutKind.Sequential)]
	public struct CFGregorianDate
	{
		public int year;
		public sbyte month;
		public sbyte day;
		public sbyte hour;
		public sbyte minute;
		public double second;
	}
}
