/*
 * Declares the message ids, notice kinds, run actions and button switches that MainForm and
 * LauncherRules pass between each other. Only the message ids carry an ordering rule.
 */
namespace LauncherNet.Ui
{
    /// <summary>문구 번호. LauncherMessages.Defaults() 의 순서와 같다(번호 = 위치).</summary>
    public enum LoginMsg
    {
        /// <summary>
        /// Values are implicit, so SelectServer is 0 and PasswordLabel is 30. Inserting or moving
        /// an entry shifts every later number and the text it picks.
        /// </summary>
        SelectServer,
        LauncherAlreadyRunning,
        LauncherRestart,
        FailToConnectToLoginServer,
        FailToGetPatchInfo,
        ProgramNotInstalled,
        FileCheckInProgress,
        ConfirmFileCheck,
        ConnectingToLoginServer,
        ConnectedToLoginServer,
        FailToGetServerList,
        ReadingPatchInfoCache,
        FailToApplyPatch,
        FailToReceiveNoticeInfo,
        FileCheckError,
        FileCheckFinished,
        // 여기부터 새 문구 (비어 있으면 기본값)
        PatchInProgress,
        CheckingServer,
        CheckingUpdate,
        Ready,
        UpdateSkipped,
        ServerClosed,
        ServerUnreachable,
        PatchFailed,
        StopPatchAndRun,
        ButtonRun,
        ButtonSettings,
        ButtonExit,
        VersionLabel,
        AccountLabel,
        PasswordLabel,
    }

    /// <summary>경고 줄.</summary>
    public enum Notice { None, ServerClosed, ServerUnreachable }

    /// <summary>실행 버튼을 눌렀을 때 할 일.</summary>
    public enum RunAction { Launch, AskStopPatch }

    /// <summary>버튼 켜짐.</summary>
    public sealed class ButtonState
    {
        /// <summary>
        /// All three start false until ApplyButtons copies a decision from
        /// LauncherRules.DecideButtons.
        /// </summary>
        public bool RunEnabled;
        public bool ExitEnabled;
        public bool SettingsEnabled;
    }
}
