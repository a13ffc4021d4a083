namespace JALREREN.Electron.Wrapper
{
    /// <summary>
    /// The answer to one front-end query: either Success text or an error code with its message,
    /// whichever was set last.
    /// </summary>
    public class QueryCallback
    {
        public enum CodeEnum
        {
            Zero = 0,
            Error = 1,
            NotFound = 2,
        }

        private string success;

        public string Success
        {
            get { return success; }
            set
            {
                success = value;
                Code = CodeEnum.Zero;
                ErrorMessage = null;
            }
        }

        public CodeEnum Code { get; private set; }

        public string ErrorMessage { get; private set; }

        public bool IsError => ErrorMessage != null;

        public void SetError(CodeEnum code, string message)
        {
            success = null;
            Code = code;
            ErrorMessage = message ?? string.Empty;
        }
    }
}
