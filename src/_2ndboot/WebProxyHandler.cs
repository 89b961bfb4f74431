/*
 * Answers HTTP 407 proxy-authentication failures for a WebClient. Construction points the client
 * at the system proxy. HandleWebException takes a credential from an in-memory dictionary keyed by
 * response URI, or else from the Windows credential store or a prompt, and sets it on the proxy.
 * SaveLastCredential then stores a prompted credential under a host-based target name if the user
 * chose to save it, or drops that URI from the dictionary. The two calls share lastUri, lastCred
 * and shouldSaveLastCred, so a save only has effect after a handled 407.
 */
using System;
using System.Net;
using SytaZo.VellaRa.RmFileCreator.Common.Credential;
using SytaZo.VellaRa.RmFileCreator.Common.Utils;
using System.Collections.Generic;

/// <summary>
/// Web-proxy 認証要求時の応答機能を提供する WebProxyHandler クラスを定義しています。
/// </summary>
namespace _2ndboot
{

    /// <summary>
    /// Web-proxy 認証要求時の応答機能を提供するクラスです。
    /// 認証ダイアログの表示、認証情報の保存を行います。
    /// </summary>
    public class WebProxyHandler
    {
        /// <summary>
        /// Client whose Proxy is replaced by ResetProxy and whose proxy credentials are set on each
        /// handled 407.
        /// </summary>
        private WebClient wc;
        /// <summary>
        /// Keyed by full URI string and filled only by SaveLastCredential after the user chose to
        /// save, so it is checked before the credential store.
        /// </summary>
        private Dictionary<string, NetworkCredential> credentials = new Dictionary<string, NetworkCredential>();
        /// <summary>
        /// lastUri is set only on the prompt path, so a credential found in the dictionary or store
        /// is never written again.
        /// </summary>
        private string lastUri = null;
        private NetworkCredential lastCred = null;
        private bool shouldSaveLastCred = false;

        /// <summary>
        /// WebProxyHandler クラスの新しいインスタンスを初期化します。
        /// </summary>
        /// <param name="wc">適用する WebClient オブジェクト</param>
        public WebProxyHandler(WebClient wc)
        {
            this.wc = wc;
            // Starts with the system proxy so the first request can try pass-through
            // authentication before any prompt.
            this.ResetProxy();
        }

        /// <summary>
        /// パススルー型プロキシ認証を行うためのプロキシ設定を行います
        /// </summary>
        public void ResetProxy()
        {
            this.wc.Proxy = WebRequest.GetSystemWebProxy();
        }

        /// <summary>
        /// Web-proxy 認証応答を行います。
        /// </summary>
        /// <param name="we">受診した WebException オブジェクト</param>
        /// <param name="forceToShowDialog">ダイアログを強制的に表示するか否かを表すブール値</param>
        /// <returns>処理が成功したか否かを表すブール値</returns>
        public bool HandleWebException(WebException we, bool forceToShowDialog)
        {
            // Cleared first so that a non-407 exception leaves no credential for
            // SaveLastCredential, which then returns early.
            lastCred = null;
            shouldSaveLastCred = false;

            // プロキシ認証の場合のみ対応する
            var res = we.Response as HttpWebResponse;
            if (res == null) return false;
            // Any other status, or an exception with no HTTP response, is left to the caller.
            if (res.StatusCode != HttpStatusCode.ProxyAuthenticationRequired) return false;

            // 認証応答処理を行う
            if (!credentials.TryGetValue(res.ResponseUri.ToString(), out lastCred) || forceToShowDialog)
            {
                // Forcing the dialog skips both the dictionary and the stored credential.
                lastCred = getProxyCredential(res.ResponseUri, forceToShowDialog, out shouldSaveLastCred);
            }
            // A null here clears the proxy credentials, and the false result tells the caller no
            // credential was obtained.
            this.wc.Proxy.Credentials = lastCred;

            return lastCred != null;
        }

        /// <summary>
        /// 認証情報を資格情報に保存します。
        /// </summary>
        public void SaveLastCredential()
        {
            // Does nothing unless a prompt has run since the last save.
            if (lastCred == null || lastUri == null) return;

            // 認証情報を保存する
            if (shouldSaveLastCred)
            {
                // ユーザーが保存を選択を指示した場合
                CredentialManager.WriteCredential(
                    createTargetName(lastUri),
                    lastCred,
                    "Proxy Credential");
                // Caching by full URI lets a later 407 from the same URI skip the store lookup and
                // the prompt.
                credentials[lastUri] = lastCred;
            }
            else
            {
                // ユーザーが保存を指示しなかった場合
                // 動作中はキャッシュを破棄しないので、節約目的でメモリから情報を消す
                credentials.Remove(lastUri);
            }

            // Reset so a second call without a new prompt does nothing.
            lastUri = null;
            lastCred = null;
            shouldSaveLastCred = false;
        }

        /// <summary>
        /// 認証対象URIを元に、Web-proxy 認証情報を資格情報から取得します。
        /// なければ認証ダイアログから入力を受け付け、情報を保存します。
        /// </summary>
        /// <param name="uri">認証対象の URI</param>
        /// <param name="forceToShowDialog">強制的にダイアログを表示するか否かを表すブール値</param>
        /// <param name="saveCred">認証情報の保存ボタンがクリックされたか否かを返す参照変数</param>
        /// <returns>取得した認証情報</returns>
        private NetworkCredential getProxyCredential(Uri uri, bool forceToShowDialog, out bool saveCred)
        {
            // Set before the try so the out value is defined even when an exception is caught.
            saveCred = false; // default = saveing is not requested by user
            try
            {
                // URI の Key を取得する
                string uriStr = uri.ToString();
                // Windows Credential を検索する
                NetworkCredential cred = CredentialManager.ReadCredential(createTargetName(uriStr));
                // With forceToShowDialog, the user is prompted again even when a credential is
                // stored.
                if (cred != null && !forceToShowDialog)
                {
                    return cred;
                }

                // ない場合は Web-Proxy 認証を要求する
                NetworkCredential inputCred = CredentialManager.PromptForCredential(
                    uriStr,
                    null,
                    true,
                    IntPtr.Zero,
                    JsonLocalization.GetText("proxyauth"),
                    string.Format(JsonLocalization.GetText("proxyrealm"), uri),
                    ref saveCred);

                // Recorded only here, marking that SaveLastCredential has a newly entered
                // credential to handle.
                lastUri = uriStr;
                return inputCred;
            }
            catch (Exception e)
            {
                // Errors from lookup, prompt or target-name building are logged and turned into a
                // null result.
                HBLog.Trace(LogLevel.SFCM_DBG_LVERROR, "Exception unknown {0}", e.ToString());
            }
            return null;
        }

        /// <summary>
        ///  Windows Credentialに登録される情報のTargetNameを組み立てる
        /// </summary>
        /// <param name="uriStr">資格情報を生成する URI 文字列</param>
        /// <returns>組み立てた TargetName</returns>
        private static string createTargetName(string uriStr)
        {
            string result = null;
            try
            {
                Uri uri = new Uri(uriStr);
                // Built from the host only, so every URI on one host maps to the same stored
                // credential whatever its path or port.
                result = "HIBUN_Data_Protection_" + uri.Host;
            }
            catch (Exception e)
            {
                HBLog.Trace(LogLevel.SFCM_DBG_LVERROR, "Uri conversion failure.(uriStr = " + uriStr + ")");
                // Rethrown after logging: getProxyCredential catches it, while SaveLastCredential
                // passes it on to its caller.
                throw e;
            }
            return result;

        }

    }

}
