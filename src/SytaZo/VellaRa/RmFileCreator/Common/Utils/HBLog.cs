namespace SytaZo.VellaRa.RmFileCreator.Common.Utils
{
    /// <summary>
    /// デバッグトレースを出力します。
    /// </summary>
    public static class HBLog
    {
        /// <summary>
        /// Writes one trace line when level is in SFCM_DBG_LVDEFALUT. Without args the format is
        /// written as it is, so a finished message may hold braces.
        /// </summary>
        public static void Trace(LogLevel level, string format, params object[] args)
        {
            if ((level & LogLevel.SFCM_DBG_LVDEFALUT) == 0)
            {
                return;
            }
            string message = args.Length == 0 ? format : string.Format(format, args);
            System.Diagnostics.Trace.WriteLine(string.Format("{0:s} [{1}] {2}", System.DateTime.Now, level, message));
        }
    }
}
