/*
 * Declares what the test dialog's modes rely on: per-camera image slots and text output from the
 * window, and the lifecycle and server-notification calls that each mode implements.
 */
namespace IntactVisionServer.TestDialog
{
	internal interface IMainWindow
	{
		/// <summary>
		/// In the modes shown, id is the camera number, 1 to 10.
		/// </summary>
		System.Windows.Controls.Image GetResultImage(int id);
		System.Windows.Controls.Image GetVideoImage(int id);
		void WriteInfoResult(int id, string text);
		void WriteInfoVideo(int id, string text);
        void ShowText(string text);
	}

    /// <summary>
    /// Modes that lack a step implement it as an empty method or report it through ShowText.
    /// </summary>
    internal interface IMode
    {
        void Initialize();
        void Uninitialize();
        void StartAcquisition();
        void StopAcquisition();
        void SuspendAcquisition();
        void ResumeAcquisition();

        void OnNotifyCameraFree(string cameraName);
        void OnNotifyNewResult(int resultId, int imageProcessorId);
        void OnNotifyImageProcessingSuspended(int groupId);
        void OnNotifyImageProcessingResumed(int groupId);
    }
}
