/*
 * Enumerations for a box's operation mode, software type, DMon permission flags and network type.
 */
namespace FBoxDataServer.Entity
{
	public enum BoxOperationMode
	{
		Normal,
		TunnelTransport,
		Standby
	}

	public enum BoxSoftwareTypes
	{
		Fcs = 1,
		Fds,
		Floader,
		Mini,
		Fcsl,
		Fdsl,
		Flsl
	}

	public enum DMonPermissionType
	{
		/// <summary>
		/// ReadWrite (6) is the bitwise combination of Read (4) and Write (2).
		/// </summary>
		Read = 4,
		Write = 2,
		ReadWrite = 6
	}

	public enum NetworkTypes
	{
		Ethernet = 1,
		SecondGen,
		ThirdGen,
		Wifi,
		FourthGen
	}
}
