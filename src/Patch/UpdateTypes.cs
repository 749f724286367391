using System;

namespace LauncherNet.Patch
{
    /// <summary>패치 진행 단계 (화면 표시용).</summary>
    public enum UpdateStage
    {
        Manifest,
        Compare,
        Download,
        Unpack,
        Extract,
        Done,
    }

    /// <summary>패치 실행 결과.</summary>
    public enum UpdateStatus
    {
        Success,
        Failed,
        Cancelled,
    }

    /// <summary>HTTP 받기 실패. 주소와 상태 코드(연결 실패면 0)는 메시지에 들어 있다.</summary>
    public sealed class HttpDownloadException : Exception
    {
        public HttpDownloadException(string url, int status, string message)
            : base(message) { }

        public HttpDownloadException(string url, int status, string message, Exception inner)
            : base(message, inner) { }
    }
}
