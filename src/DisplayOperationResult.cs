/*
 * Carries a success flag, a numeric code and a message. Ok always sets code 0, while Fail stores
 * whatever code its caller passes, which can also be 0.
 */
namespace Welraro.ProjectorTool
{
    internal sealed class DisplayOperationResult
    {
        public bool Success;
        public int Code;
        public string Message;
        public static DisplayOperationResult Ok(string message) { return new DisplayOperationResult { Success = true, Code = 0, Message = message }; }
        public static DisplayOperationResult Fail(int code, string message) { return new DisplayOperationResult { Success = false, Code = code, Message = message }; }
    }
}
