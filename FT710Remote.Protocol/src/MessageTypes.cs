/*
 * Defines the text tags that name each message kind in the protocol, as constant strings grouped
 * by dot-separated prefixes. Since they are compile-time constants, code comparing or switching on
 * a tag matches its exact text, so any peer must use identical spelling.
 */
namespace FT710Remote.Protocol;

public static class MessageTypes
{
	/// <summary>
	/// All values are distinct, so one tag maps to exactly one kind; renaming a constant is
	/// harmless, but editing its text changes what appears on the wire.
	/// </summary>
	public const string StationRegister = "station.register";
	public const string StationRegistered = "station.registered";
	public const string RemoteRedeem = "remote.redeem";
	public const string SessionPaired = "session.paired";
	public const string PeerDisconnected = "peer.disconnected";
	public const string Error = "error";
	public const string RadioState = "radio.state";
	public const string RadioCommand = "radio.command";
	public const string CommandResult = "command.result";
	public const string Heartbeat = "heartbeat";
	public const string TransmitRequest = "transmit.request";
	public const string TransmitRelease = "transmit.release";
	public const string TransmitStatus = "transmit.status";
	public const string StationLicence = "station.licence";
	public const string DirectStationRegister = "direct.station.register";
	public const string DirectStationRegistered = "direct.station.registered";
	/// <summary>
	/// The constant names here drop the "remote" segment that the text keeps, so search by value
	/// when tracing traffic.
	/// </summary>
	public const string DirectPair = "direct.remote.pair";
	public const string DirectAuthenticate = "direct.remote.authenticate";
	public const string DirectSession = "direct.remote.session";
	public const string RemoteRejoin = "remote.rejoin";
	public const string RejoinChallenge = "remote.rejoin.challenge";
	public const string RejoinProof = "remote.rejoin.proof";
	public const string RejoinRequest = "station.rejoin.request";
	public const string RejoinDecision = "station.rejoin.decision";
	public const string PairingGrant = "station.pairing.grant";
	public const string CwKey = "cw.key";
}
