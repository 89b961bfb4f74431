namespace _2ndboot
{
    /// <summary>
    /// 更新エラー情報格納用クラス
    /// </summary>
    public class UpdateErrorInformation
    {
        #region コンストラクタ
        /// <summary>
        /// クラスの初期化
        /// </summary>
        public UpdateErrorInformation()
        {
            // Starts with no error, an empty message key and an empty parameter array, so readers
            // need no null checks.
            HasError = false;
            MessageKey = string.Empty;
            MessageParams = new object[0];
        }
        #endregion

        #region プロパティ
        /// <summary>
        /// エラー検出フラグを取得または設定
        /// </summary>
        public bool HasError { get; set; }

        /// <summary>
        /// メッセージキーを取得または設定
        /// </summary>
        public string MessageKey { get; set; }

        /// <summary>
        /// メッセージパラメーターの配列を取得または設定
        /// </summary>
        public object[] MessageParams { get; set; }
        #endregion
    }
}
