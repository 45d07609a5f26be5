namespace GARSANO.LimmaNode.Utils
{
    public static class RUtils
    {
        public static string AsString(string text)
        {
            // Wraps the text in double quotes for R source code. Backslashes and quotes inside the
            // text are escaped, so the literal holds the text as it is.
            return string.Format("\"{0}\"", text.Replace("\\", "\\\\").Replace("\"", "\\\""));
        }

        public static string AsPath(string path)
        {
            // Converts backslashes to forward slashes, which R also accepts on Windows, so no
            // escaping is needed.
            return AsString(path.Replace('\\', '/'));
        }

        public static string GetFunctionCall(string functionName, params string[] args)
        {
            return string.Format("{0}({1})", functionName, string.Join(", ", args));
        }
    }
}
