/*
 * Enumerations for how a DMon write value is interpreted and for SignalR connection state.
 */
using System;

namespace FBoxDataServer.Services
{
	public enum DMonWriteValueType
	{
		AutoParse,
		Decimal,
		String
	}

	public enum SignalRState
	{
		Connecting,
		Connected,
		Reconnecting,
		Disconnected
	}
}
