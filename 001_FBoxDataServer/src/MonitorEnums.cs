/*
 * Enumerations for box connection state, DMon status and the data types a value can take;
 * connection states carry Description attributes.
 */
using System;
using System.ComponentModel;

namespace FBoxDataServer
{
	public enum BoxConnectionState
	{
		[Description("未知")]
		Undetermined,
		[Description("已连接")]
		Connected,
		[Description("超时")]
		TimedOut,
		[Description("已断开")]
		Disconnected
	}

	public enum DMonStatus
	{
		Normal,
		NoValue,
		Timeout,
		Error,
		SocketError,
		FdsError,
		Unfinished = 16
	}

	public enum DataType
	{
		Bool,
		UInt16,
		Int16,
		Bcd16,
		Hex16,
		Binary16,
		/// <summary>
		/// Explicit values leave gaps: the 16-bit kinds run 1 to 5, the 32-bit kinds 11 to 16, the
		/// 64-bit kinds 21 to 26, and Text is 30.
		/// </summary>
		UInt32 = 11,
		Int32,
		Bcd32,
		Hex32,
		Binary32,
		Float,
		UInt64 = 21,
		Int64,
		Bcd64,
		Hex64,
		Binary64,
		Double,
		Text = 30
	}
}
