/*
 * Declares uint-backed enums for the WinTrust choices: what the data block names, revocation
 * checking, state action, UI level and UI context. It also declares a bit-flag log level whose
 * named bits can be combined.
 */
using SytaZo.VellaRa.RmFileCreator.Common.Utils;

namespace SytaZo.VellaRa.Rm.Common.Security.WinTrust {
	internal enum WinTrustDataChoice : uint
	{
		File = 1,
		Catalog = 2,
		Blob = 3,
		Signer = 4,
		Certificate = 5
	};
	
	internal enum WinTrustDataRevocationChecks : uint
	{
		None = 0x00000000,
		WholeChain = 0x00000001
	}
	
	internal enum WinTrustDataStateAction : uint
	{
		Ignore = 0x00000000,
		Verify = 0x00000001,
		Close = 0x00000002,
		AutoCache = 0x00000003,
		AutoCacheFlush = 0x00000004
	}
	
	internal enum WinTrustDataUIChoice : uint
	{
		All = 1,
		None = 2,
		NoBad = 3,
		NoGood = 4
	}
	
	internal enum WinTrustDataUIContext : uint
	{
		Execute = 0,
		Install = 1
	}
} //namespace SytaZo.VellaRa.Rm.Common.Security.WinTrust


namespace SytaZo.VellaRa.RmFileCreator.Common.Utils {
	/// <summary>
	/// <para>デバッグトレースのレベルを表す列挙型です。</para>
	/// </summary>
	public enum LogLevel : uint {
		SFCM_DBG_LVTRACE = 0x00000001,
    SFCM_DBG_LVDEBUG = 0x00000002,
    SFCM_DBG_LVERROR = 0x00000004,
    SFCM_DBG_LVOK = 0x00000008,
    /// <summary>
    /// 0xFF sets the four defined bits and four more that have no name here.
    /// </summary>
    SFCM_DBG_LVALL = 0xFF,
    /// <summary>
    /// Combines OK, ERROR and DEBUG into 0x0E, so TRACE (0x01) is the only defined bit left off by
    /// default.
    /// </summary>
    SFCM_DBG_LVDEFALUT = SFCM_DBG_LVOK | SFCM_DBG_LVERROR | SFCM_DBG_LVDEBUG
  }
}
