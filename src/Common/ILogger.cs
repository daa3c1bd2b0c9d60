using System;

namespace Ixtelin.Daltevia.Common
{
    public interface ILogger
    {
        void Debug(string format, params object[] args);
        void Debug(Exception ex, string format, params object[] args);
        void Error(Exception ex);
        void Error(string format, params object[] args);
        void Error(Exception ex, string format, params object[] args);
    }
}
