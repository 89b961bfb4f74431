namespace _2ndboot {
	/// <summary>
	/// インストールの進捗状況を表す列挙型です。
	/// </summary>
	public enum InstallationStatus {
		/// <summary>
		/// 初期化中
		/// </summary>
		Initializing = 0,
		/// <summary>
		/// 新しいバージョンのチェック中
		/// </summary>
		CheckingNewerVersion = 1,
		/// <summary>
		/// パッケージのダウンロード中
		/// </summary>
		DownloadingPackage = 2,
		/// <summary>
		/// パッケージの整合性の確認中
		/// </summary>
		CheckingPackageIntegrity = 3,
		/// <summary>
		/// セットアップファイルのインストール中
		/// </summary>
		InstallingSetupFile = 4,
		/// <summary>
		/// インストール完了
		/// </summary>
		Finished = 5,
		/// <summary>
		/// インストール処理が異常終了
		/// </summary>
		Failed = 6,
	}
}
