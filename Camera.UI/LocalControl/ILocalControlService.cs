namespace Camera.UI.LocalControl
{
    /// <summary>
    /// What the local control API (<see cref="LocalControlHost"/>) asks of the camera program.
    /// </summary>
    internal interface ILocalControlService
    {
        StatusResponse GetStatus();
        PullInfoResponse GetPullInfo(string profileToken);
        MediaSourcesSnapshot GetMediaSources();
        MediaPatchResult PatchMediaSource(string id, string body);
        OnvifUsersSnapshot GetOnvifUsers();
        OnvifUsersPutResult PutOnvifUsers(string body);
        AckResponse Start();
        AckResponse Stop();
        AckResponse Restart();
    }
}
