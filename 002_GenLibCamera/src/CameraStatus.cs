/*
 * The connection states a camera can report, starting from NotConnected at zero.
 */
namespace GenLib.Camera
{
	//==============================================================
	public enum CameraStatus
	{
		NotConnected = 0,
		Connecting,
		Connected,
		Disconnected,
		Error
	}
}
