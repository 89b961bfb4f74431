/*
 * Keeps a locally installed viewer up to date and launches it. LaunchUpdaterOnBackground runs
 * updateAppOnBackground on a new thread, which reads version.json, limits how often it checks
 * using a stored last-check time, asks the user through dialogs, downloads the server's setup
 * program and runs it silently, reporting stages through UpdateProgress and Finished. Processes
 * coordinate through hidden lock files under WorkDir: the updater takes .updater exclusively while
 * it works and takes .viewer exclusively to install, while each viewer launch takes .viewer in
 * shared mode. Failures during the update are recorded in UpdateErrorInfo as a message key and
 * parameters. RunOrSwapRun separately keeps the copy of this program in WorkDir in step with the
 * running one by file version.
 */
using System;
using System.ComponentModel;
using System.Text;
using System.Threading;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Net;
using System.Windows.Forms;
using SytaZo.VellaRa.RmFileCreator.Common.Utils;
using SytaZo.VellaRa.Rm.Common.Security.WinTrust;

namespace _2ndboot
{
	public class AppUpdater
	{
		/// <summary>
		/// Full path of the running assembly; its folder is the fallback location of version.json
		/// and the source for copyDownloaderFiles.
		/// </summary>
		public static readonly String ExeName = Assembly.GetExecutingAssembly().Location;
		public static readonly FileVersionInfo Version = FileVersionInfo.GetVersionInfo(ExeName);
		/// <summary>
		/// Settings value with environment variables expanded, so paths such as %LOCALAPPDATA%
		/// resolve per user.
		/// </summary>
		public static readonly String AppDir = Environment.ExpandEnvironmentVariables(Properties.Settings.Default.ViewerInstallPath);
		public static readonly String CurrentVersionDir = Path.Combine(AppDir, "current");
		public static readonly String WorkDir = Path.Combine(AppDir, "downloader");
		/// <summary>
		/// The base name guards a single background update per session in
		/// LaunchUpdaterOnBackground; the _DOWNLOADER name serializes RunOrSwapRun's file copies.
		/// </summary>
		const string MutexNameBase = @"Local\MELTEVAN_HibunViewer_Updater_Mutex_F7FB821E-3D45-46AB-8D05-006399FAE4AE",
				MutexNameDownloader = MutexNameBase + "_DOWNLOADER";

		Thread downloaderThread;
		/// <summary>
		/// Current stage's progress range: updateStatus moves the old end to the begin, and
		/// download progress is scaled between the two.
		/// </summary>
		int percentageBegin, percentageEnd;

		public int Progress { get; private set; }
		public InstallationStatus Status { get; private set; }
		public String Message {get; private set; }
		public Boolean IsFinished { get; private set; }
		public UpdateErrorInformation UpdateErrorInfo { get; private set; } //処理結果の返却値格納に使用する

		public event EventHandler<AppUpdaterProgressEventArgs> UpdateProgress;
		public event EventHandler Finished;
		public Boolean EnableFileIntegrityCheck { get; set; }

		///<summary>
		/// ビューワー実行ファイルがない場合は、インストール完了を待機する
		///</summary>
		public AppUpdater()
		{
			//署名があるかどうかでビューワー最新化処理を実行するかどうかの判断を行ってたが、署名なくても待機処理を行うようにする
			this.ShouldWaitInstallation = !(this.ViewerExeFile.Exists);
			// ShouldWaitInstallation is fixed here, at construction, from whether the viewer file
			// exists at that moment.
			UpdateErrorInfo = new UpdateErrorInformation();
		}

		/// <summary>
		/// ビューワー実行ファイルを返す
		/// </summary>
		public FileInfo ViewerExeFile
		{
			get
			{
				// A new FileInfo on each call, so Exists reflects the file at the time of the call
				// rather than when the updater was built.
				return new FileInfo(Path.Combine(CurrentVersionDir, Properties.Settings.Default.ViewerExeName));
			}
		}


		/// <summary>
		/// バックグラウンドのインストール処理が終了するまで待機します。
		/// </summary>
		public void WaitForInstallationFinished()
		{
			// Taking .updater in shared mode and releasing it at once makes this return only after
			// the lock can be shared with the background thread's exclusive hold.
			using (this.acquireLock(".updater", false))
			{
				// nop
			}
		}


		/// <summary>
		/// ビューワープログラムを実行して、終了コードを返します。
		/// </summary>
		/// <returns></returns>
		public int ExecuteAndWaitViewerProgram()
		{
			int exitCode;
			try
			{
				// The shared .viewer lock is held for the whole run of the viewer, so the install
				// step, which takes .viewer exclusively, cannot take it while this viewer runs.
				using (this.acquireLock(".viewer", false))
				{
					// Passes this process's own arguments through, with the program path removed
					// by getCommandLineArgs.
					using (Process viewerProcess = Process.Start(this.ViewerExeFile.FullName, getCommandLineArgs()))
					{
						viewerProcess.WaitForExit();
						exitCode = viewerProcess.ExitCode;
					}
				}
			}
			catch (Exception e)
			{
				//共通処理で実行事由を返すために、格納
				UpdateErrorInfo = new UpdateErrorInformation
				{
					HasError = true,
					MessageKey = "RMDWL_MSGID_E9003",
					MessageParams = new Object[] { e.ToString() }
				};
				HBLog.Trace(LogLevel.SFCM_DBG_LVERROR, "Exception unknown {0}", e.ToString());
				// -1 is returned for a failed start or wait; the cause is in UpdateErrorInfo with
				// the exception text as parameter.
				return -1;
			}
			return exitCode;
		}


		/// <summary>
		/// ファイルロックを獲得して返します。
		/// </summary>
		/// <param name="fn"></param>
		/// <param name="exclusive"></param>
		/// <returns></returns>
		FileLock acquireLock(String fn, Boolean exclusive)
		{

			// The work folder is created on demand because every lock file lives there.
			Directory.CreateDirectory(WorkDir);


			// ロックファイルを開く

			String lockFileName = Path.Combine(WorkDir, String.IsNullOrEmpty(fn) ? ".lock" : fn);
			// ReadWrite sharing lets several processes open the same lock file; exclusion comes
			// from the range lock below, not from the open. Empty or null names fall back to
			// ".lock".
			FileStream fs = File.Open(lockFileName, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
			File.SetAttributes(lockFileName, FileAttributes.Hidden);

			// ロックを獲得
			return FileLock.Lock(fs, exclusive, 0L, 1L, false);
		}


		/// <summary>
		/// ビューワーがまだインストールされていない場合はTrue。
		/// それ以外の場合はFalse。
		/// </summary>
		public Boolean ShouldWaitInstallation { get; private set; }


		/// <summary>
		/// Example: after the stage ending at 4, updateStatus(DownloadingPackage, msg, 90) sets
		/// begin 4 and end 90 and reports 4, so each stage first reports where the previous one
		/// ended.
		/// </summary>
		void updateStatus(InstallationStatus status, String message, int percTo, int percFrom = -1)
		{
			if (percFrom >= 0)
			{
				percentageBegin = percFrom;
			}
			else
			{
				percentageBegin = percentageEnd;
			}

			percentageEnd = percTo;
			if (Status != status)
			{
				// Logged only when the status changes, so repeated calls for the same stage don't
				// flood the log.
				HBLog.Trace(LogLevel.SFCM_DBG_LVTRACE, "Status={0}: {1}", status, message);
			}
			Status = status;
			Message = message;
			progress(percentageBegin);
		}

		void progress(int prog)
		{
			// Progress events come from the updater thread, or from download callbacks, so
			// subscribers receive them off the UI thread.
			OnProgress(new AppUpdaterProgressEventArgs(this, Status, prog, Message));
		}
		private void OnProgress(AppUpdaterProgressEventArgs e)
		{
			// Copying the delegate first keeps the null check and the call on the same value if a
			// handler is removed meanwhile.
			EventHandler<AppUpdaterProgressEventArgs> temp = UpdateProgress;
			if (temp != null)
			{
				temp(this, e);
			}
		}

		void finished()
		{
			IsFinished = true;
			// Called from updateAppOnBackground's finally, so Finished is raised on both success
			// and error exits once the update lock is held.
			OnFinished(new EventArgs());
		}

		private void OnFinished(EventArgs e)
		{
			EventHandler temp = Finished;
			if (temp != null)
			{
				temp(this, e);
			}
		}

		/// <summary>
		/// 接続確認
		/// 以前、確認ダイアログでほかの処理を確認ダイアログを通さず処理する為
		/// ダウンロード追加時用に、処理を分けて作成
		/// </summary>
		/// <param name="isFirstConfirm">初回フラグ</param>
		/// <param name="fs">ファイルストリーム</param>
		/// <param name="msgKey">確認ダイアログに表示する文言取得用キー</param>
		/// <param name="url">確認ダイアログに表示するURL</param>
		/// <returns>ダイアログの処理結果</returns>
		private Boolean ConnectionConfirm(Boolean isFirstConfirm, FileStream fs, string msgKey, string url)
		{
			// fs is the .updater lock file, which also stores whether the user chose to approve
			// connections permanently.
			fs.Position = 0;
			object approval = JsonParser.Parse(fs);

			int approved = JsonParser.JsonWalk<Int32>(approval, "approved", 0);

			// A stored approval skips the dialog entirely.
			if (approved == 1)
			{
				return true;
			}

			using (ConfirmDialog dlg = new ConfirmDialog(string.Format(JsonLocalization.GetText(msgKey), url)))
			{
				if (DialogResult.Yes == dlg.ShowDialog())
				{
					// Yes alone allows this run; only when IsAproved is also set is the approval
					// written back so later runs skip the dialog.
					if (dlg.IsAproved)
					{
						byte[] approveJson = Encoding.UTF8.GetBytes("{\"approved\": 1}");
						fs.Position = 0;
						fs.Write(approveJson, 0, approveJson.Length);
					}
					// Any answer other than Yes returns false, and the caller records an error
					// with no message key.
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// 確認ダイアログ
		/// </summary>
		/// <param name="msgKey">確認ダイアログに表示する文言取得用キー</param>
		/// <returns>ダイアログの処理結果</returns>
		private Boolean ConnectionLicensing(string msgKey)
		{
			using (LicensingDialog dlg = new LicensingDialog(string.Format(JsonLocalization.GetText(msgKey)), "MSG_I_1004"))
			{
				// Only Yes counts as acceptance; closing or declining returns false.
				if (DialogResult.Yes == dlg.ShowDialog())
				{
					return true;
				}
			}
			return false;

		}

		/// <summary>
		/// ビューワー最新化処理
		/// </summary>
		void updateAppOnBackground()
		{
			String setupFileName = null;
			Boolean installSuccess = false;
			// Cleared at the start so errors from an earlier run don't leak into this one.
			this.UpdateErrorInfo = new UpdateErrorInformation();

			// ロックを獲得
			using (var locker = this.acquireLock(".updater", true))
			{
				try
				{
					updateStatus(InstallationStatus.Initializing, JsonLocalization.GetText("initing"), 0);

					// jsonパスを決定する。
					// workDir/version.jsonがなければ、exename/version.jsonを使う。
					string versionfile = Path.Combine(WorkDir, "version.json");
					// A version.json in WorkDir takes precedence; copyDownloaderFiles never
					// overwrites that file, so it persists across copies.
					if (!File.Exists(versionfile))
					{
						versionfile = Path.Combine(Path.GetDirectoryName(ExeName), "version.json");
					}

					// jsonファイルを取得
					var version = JsonParser.ParseFile(versionfile, Encoding.UTF8);
					JsonParser.JsonWalk<String>(version, "log");
					// A missing revision reads as 0.
					int localRevision = JsonParser.JsonWalk<Int32>(version, "revision", 0);
					string appUpdateUrl = JsonParser.JsonWalk<String>(version, "update-url");
					if (appUpdateUrl == null)
					{
						HBLog.Trace(LogLevel.SFCM_DBG_LVERROR, "Updater finished: update-url not found.");
						UpdateErrorInfo = new UpdateErrorInformation { HasError = true, MessageKey = "RMDWL_MSGID_E0003" };
						return;
					}
					if (localRevision < 10) // V19xx.xx.xx
					{
						appUpdateUrl = appUpdateUrl.Replace("latest.json", "latest2.json");
					}

					// ビューワーバージョンチェック
					string viewerFilePath = Path.Combine(CurrentVersionDir, Properties.Settings.Default.ViewerExeName);
					string tmpVerCode = string.Empty;
					try
					{
						FileVersionInfo viewerVerInfo = FileVersionInfo.GetVersionInfo(viewerFilePath);
						tmpVerCode = viewerVerInfo.FileVersion;
					}
					catch (Exception)
					{
						tmpVerCode = string.Empty;
					}
					if (string.Equals(tmpVerCode, "11.0.0.0"))
					{
						localRevision = 1;
					}

					// Hours from version.json, 24 when absent.
					var interval = TimeSpan.FromHours(JsonParser.JsonWalk<Int64>(version, "check-interval", 24));
					// 最終更新日チェック
					if (!this.shouldCheckNewerVersion(interval, false))
					{
						HBLog.Trace(LogLevel.SFCM_DBG_LVTRACE, "No need to check the latest version.");
						// Skipping the check is an error only when there is no viewer to run.
						if (!ViewerExeFile.Exists)
						{
							UpdateErrorInfo = new UpdateErrorInformation
							{
								HasError = true,
								MessageKey = "RMDWL_MSGID_E0002",
								MessageParams = new Object[] { AppDir }
							};
						}
						return;
					}

					// 更新確認の接続確認
					// 確認ダイアログ表示処理
					if (!ConnectionConfirm(true, locker.FileStream, "MSG_I_1001", appUpdateUrl))
					{
						UpdateErrorInfo = new UpdateErrorInformation
						{
							HasError = true,
						};
						return;
					}

					// The status text for the next stage is set before the network request so the
					// UI shows it during the wait.
					updateStatus(InstallationStatus.CheckingNewerVersion, JsonLocalization.GetText("checking"), 4);

					bool isDownloadRetried = false;
					// downloadFinished is signaled by every completion and ends the wait loop;
					// isDownloadFinished is set only when no retry is wanted and ends the outer
					// loop.
					ManualResetEvent downloadFinished = new ManualResetEvent(false),
						isDownloadFinished = new ManualResetEvent(false);
					// Created once and added to each new WebClient, so every attempt signals the
					// same event.
					AsyncCompletedEventHandler downloadFileCompletedHandler = null; // HACK
					bool _licensed = false;

					try
					{
						int revision = 0;
						// Each pass uses a fresh WebClient; a download completion that the proxy
						// handler accepts for retry comes back here and repeats the version
						// request and download.
						while (true)
						{
							WebClient wc = new WebClient();
							WebProxyHandler proxyHandler = new WebProxyHandler(wc);

							object versionInfo = null;
							// The first failure passes false to HandleWebException and later ones
							// true; the loop keeps requesting while the handler returns true.
							for (int count = 0; true; count++)
							{
								try
								{
									versionInfo = JsonParser.Parse(wc.DownloadString(appUpdateUrl));
									proxyHandler.SaveLastCredential();
									break;
								}
								catch (WebException e)
								{
									if (!proxyHandler.HandleWebException(e, count > 0))
									{
										UpdateErrorInfo = new UpdateErrorInformation
										{
											HasError = true,
											MessageKey = "RMDWL_MSGID_E8001",
											MessageParams = new Object[] { e.Message }
										};
										return;
									}
								}
							}

							revision = JsonParser.JsonWalk<Int32>(versionInfo, "revision", 0);

							// Example with local revision 12: server 0 or 11 runs the existing
							// viewer silently if present, else reports E8003; server 12 returns if
							// the viewer exists, else falls through and reinstalls; server 13
							// downloads.
							if (revision == 0 || revision < localRevision)
							{
								// ビューワーが存在していて、リビジョンが0の場合はリビジョンチェックは行わずに、
								// かつ、アップデータ無しで起動させる
								if (ViewerExeFile.Exists)
								{
									// These early returns skip the last-check update, so the next
									// launch queries the server again.
									return;
								}

								// リビジョンが0、またはリビジョンが低い場合はエラー
								HBLog.Trace(LogLevel.SFCM_DBG_LVERROR, "Updater finished: update-url not found. (local-rev={0}, server-rev={1})", localRevision, revision);
								UpdateErrorInfo = new UpdateErrorInformation { HasError = true, MessageKey = "RMDWL_MSGID_E8003" };
								return;
							}
							else if (revision == localRevision)
							{
								// リビジョンが変わらない場合は何もせずに終了
								if (ViewerExeFile.Exists)
								{
									return;
								}
							}


							String url = JsonParser.JsonWalk<String>(versionInfo, "download-url");

							if (url == null)
							{
								HBLog.Trace(LogLevel.SFCM_DBG_LVERROR, "Updater finished: download-url not found.");
								UpdateErrorInfo = new UpdateErrorInformation { HasError = true, MessageKey = "RMDWL_MSGID_E8004" };
								return;
							}

							// 実際にダウンロードする時点で確認ダイアログ表示処理
							if (!_licensed)
							{
								if (!ConnectionLicensing("MSG_I_1003"))
								{
									UpdateErrorInfo = new UpdateErrorInformation
									{
										HasError = true,
									};
									return;
								}
								_licensed = true;
							}

							// 適当なファイル名を取得する。
							// やっとく必要がある。ファイル名を持ってないと
							// WebClient#DownloadFileAsync() がパスのNormalizeを引け起こす。
							// 再試行でも同じファイルに保存し、最後に一度で削除する。
							setupFileName = setupFileName ?? Path.Combine(Environment.ExpandEnvironmentVariables(@"%TEMP%\DRM1stboot\"), Guid.NewGuid().ToString("N") + ".exe");
							// Creates or empties the file and closes the handle at once so
							// WebClient can write to it.
							using (File.Create(setupFileName)) { }

							updateStatus(InstallationStatus.DownloadingPackage, String.Format(JsonLocalization.GetText("downloading")), 90);
							long prevDownloadSize = 0;

							wc.DownloadProgressChanged += (s, e) =>
							{
								// A zero total is skipped, which also avoids dividing by zero.
								if (e.TotalBytesToReceive != 0)
								{
									Message = string.Format(JsonLocalization.GetText("downloading2"), e.BytesReceived, e.TotalBytesToReceive);
									Int32 range = (percentageEnd - percentageBegin);
									// Scales bytes into the stage range; with begin 4 and end 90,
									// 50 of 100 bytes gives 50*86/100 + 4 = 47.
									progress((int)((e.BytesReceived * range) / e.TotalBytesToReceive) + percentageBegin);
									// Also read by the stall check below on this thread.
									prevDownloadSize = e.BytesReceived;
								}
							};
							wc.DownloadFileCompleted += (s, e) =>
							{
								// Check WebException by proxyHandler
								WebException we = e.Error as WebException;
								if (we != null)
								{
									// A retry leaves isDownloadFinished unset, so the outer loop
									// makes another attempt.
									if (proxyHandler.HandleWebException(we, isDownloadRetried))
									{
										isDownloadRetried = true;
									}
									else
									{
										HttpWebResponse response = we.Response as HttpWebResponse;
										if (response == null || response.StatusCode != HttpStatusCode.ProxyAuthenticationRequired)
										{
											UpdateErrorInfo = new UpdateErrorInformation
											{
												HasError = true,
												MessageKey = "RMDWL_MSGID_E8002",
												MessageParams = new Object[] { we.Message }
											};
										}
										isDownloadFinished.Set();
										wc.CancelAsync();
									}
								}
								else
								{
									// Completions without a WebException, including cancellations,
									// end the outer loop.
									isDownloadFinished.Set();
								}
							};

							// hacek downloadFileCompletedHandler
							if (downloadFileCompletedHandler == null) downloadFileCompletedHandler = (s, e) => { downloadFinished.Set(); };

							wc.DownloadFileCompleted += downloadFileCompletedHandler;

							// The event is reused across attempts and must be cleared, or the wait
							// would return at once from the previous attempt's signal.
							downloadFinished.Reset();
							// The dialogs may leave a WinForms context on this thread, which pumps no messages
							// while it waits below; the download events then go to the thread pool.
							SynchronizationContext.SetSynchronizationContext(null);
							wc.DownloadFileAsync(new Uri(url), setupFileName);

							// Each pass waits one second; 30 passes in a row with no new bytes end
							// the download, so a stall lasts about 30 seconds before giving up.
							for (int downloadretrycount = 0; true; )
							{
								// Snapshot taken before the wait so progress made during the
								// second can be detected.
								long current = prevDownloadSize;

								// 再試行を受け入れた完了でも待機を終え、外側のループで再試行する
								if (downloadFinished.WaitOne(1000))
								{
									break;
								}
								
								if (current == prevDownloadSize)
								{
									// interneterror for 30 seconds
									if (downloadretrycount >= 30)
									{
										HBLog.Trace(LogLevel.SFCM_DBG_LVERROR, "setupFile download Error.");
										// ダウンロードを取り消し、その完了通知を待ってからイベントを閉じる
										wc.CancelAsync();
										downloadFinished.WaitOne();
										UpdateErrorInfo = new UpdateErrorInformation
										{
											HasError = true,
											MessageKey = "RMDWL_MSGID_E8002",
											MessageParams = new Object[] { JsonLocalization.GetText("DownloadError") }
										};

										return;
									}
									downloadretrycount++;
								}
								else
								{
									// Any progress restarts the stall count.
									downloadretrycount = 0;
								}
							}

							// Zero timeout only reads the flag; unset means a retry was requested.
							if (isDownloadFinished.WaitOne(0))
							{
								break;
							}
						}
					}
					catch (Exception e)
					{
						UpdateErrorInfo = new UpdateErrorInformation
						{
							HasError = true,
							MessageKey = "RMDWL_MSGID_E8002",
							MessageParams = new Object[] { e.Message }
						};
						HBLog.Trace(LogLevel.SFCM_DBG_LVERROR, "Download Exception. {0}", e.ToString());
						return;
					}
					finally
					{
						// Closed after every exit from the loop, including the early returns.
						downloadFinished.Close();
						isDownloadFinished.Close();
					}

					// Picks up errors recorded by the completion handler, which runs on another
					// thread and cannot return from here.
					if (UpdateErrorInfo.HasError) { return; }

					// インストールパッケージのチェック
					if (EnableFileIntegrityCheck)
					{
						// ダウンロードが終わっていることを確認
						percentageBegin = percentageEnd;
						// The integrity stage spans from the download's end, 90, to 95.
						percentageEnd = 95;
						this.Message = JsonLocalization.GetText("integrity");
						progress(percentageBegin);

						// Its result is not read here; any exception it throws reaches the outer
						// catch and marks the update Failed.
						WinTrust.VerifyEmbeddedSignature(setupFileName);
					}

					// 実行中のビューワー（共有ロック）がすべて終了するまで待つ
					using (this.acquireLock(".viewer", true))
					{
						updateStatus(InstallationStatus.InstallingSetupFile, JsonLocalization.GetText("installing"), 99);
						// マルチユーザー対応のためサイレント化する
						ProcessStartInfo info = new ProcessStartInfo()
						{
							Arguments = "/s /v/qn",
							CreateNoWindow = false,
							WindowStyle = ProcessWindowStyle.Hidden,
							FileName = setupFileName,
							UseShellExecute = true,
						};

						using (Process setup = Process.Start(info))
						{
							setup.WaitForExit();

							// 成功した場合、またはREBOOT=ReallySuppressの場合0
							// 必須コンポーネントインストールに失敗した場合1638
							// 上記以外の場合3010
							installSuccess = (setup.ExitCode == 0);
						}
						if (!installSuccess)
						{
							// Turns a non-zero exit code into the Failed path through the outer
							// catch.
							throw new Exception();
						}
					}

					// 最終更新日更新
					this.shouldCheckNewerVersion(interval, true);
				}
				catch (Exception e)
				{
					// Failed status also stops the finally block from reporting Finished.
					updateStatus(InstallationStatus.Failed, "", 0);
					HBLog.Trace(LogLevel.SFCM_DBG_LVERROR, "Exception unknown {0}", e.ToString());

					// Removing the stored check time with a single attempt makes the next launch
					// check again regardless of the interval.
					tryMultipleTimes(() => File.Delete(Path.Combine(WorkDir, ".lastcheck")), 1);

					UpdateErrorInfo = new UpdateErrorInformation
					{
						HasError = true,
						MessageKey = "RMDWL_MSGID_E9002",
						MessageParams = new Object[] { e.Message }
					};
				}
				finally
				{
					try
					{
						if (setupFileName != null)
						{
							// The setup file is deleted after success and after failure, with up
							// to 10 attempts.
							tryMultipleTimes(() => File.Delete(setupFileName));
						}
					}
					finally
					{

						// Early returns with an error, such as E8001, don't pass through the catch
						// and still report Finished status; UpdateErrorInfo carries their outcome.
						if (Status != InstallationStatus.Failed)
						{
							updateStatus(InstallationStatus.Finished, "", 100);
						}
						finished();
					}
				}
			}
		}


		/// <summary>
		/// バックグラウンドスレッドでビューワーインストールを開始します。
		/// </summary>
		public Mutex LaunchUpdaterOnBackground()
		{
			// Non-blocking attempt: if another holder has the mutex, null is returned and no
			// thread starts.
			Mutex mtx = new Mutex(false, MutexNameBase);
			if (!mtx.WaitOne(0, false))
			{
				mtx.Close();
				return null;
			}
			downloaderThread = new Thread(this.updateAppOnBackground);
			downloaderThread.Start();
			// The caller owns the returned mutex and holds the update slot until it releases it;
			// the mutex belongs to the calling thread, not the background one.
			return mtx;
		}

		/// <summary>
		/// </summary>
		/// <param name="checkInterval">最終更新日から判定するとき経過時間</param>
		/// <param name="isUpdate">最終更新日を更新する場合はTrue</param>
		/// <returns>最終更新日からinterval時間より多く経過していればTrue</returns>
		Boolean shouldCheckNewerVersion(TimeSpan checkInterval, Boolean isUpdate)
		{
			// 最終更新日確認
			using (FileLock locker = this.acquireLock(".lastcheck", true))
			{
				// The .lastcheck lock file's content is the stored check time itself.
				FileStream lastCheck = locker.FileStream;

				DateTime now = DateTime.Now;


				object s = JsonParser.Parse(lastCheck);
				String lastChecked = JsonParser.JsonWalk<String>(s, "last-checked");

				DateTime dtLastChecked;
				// A missing or unparsable time counts as due. Example: last check at T with a
				// 24-hour interval is due at T+25h but not at T+23h.
				if (lastChecked == null
					|| !DateTime.TryParse(lastChecked, out dtLastChecked)
					|| dtLastChecked.Add(checkInterval) < now)
				{
					if (isUpdate)
					{
						// ファイルに最終更新を确认した日付を保存
						byte[] json = System.Text.Encoding.UTF8.GetBytes(string.Format("{{\"last-checked\": \"{0}\"}}", now.ToString("s")));
						lastCheck.Position = 0;
						lastCheck.Write(json, 0, json.Length);
					}

					return true;
				}
				return false;
			}
		}


		/// <summary>
		/// 最新化モジュールを作業フォルダと比較し、古い方を新しい方で置き換えます。
		/// 作業フォルダの方が新しい場合は、それを__newerフォルダにコピーします。
		/// </summary>
		/// <returns>最新化プロセスのままならTrue</returns>
		public Boolean RunOrSwapRun()
		{
			DirectoryInfo di = new DirectoryInfo(Path.GetDirectoryName(AppUpdater.ExeName));
			// A copy already running from __newer never swaps again.
			if (di.Name == NEWER_DOWNLOADER_DIRNAME)
			{
				return true;
			}

			Mutex mtx = new Mutex(false, MutexNameDownloader);    // Global\はWindows 2000, XP, 上では使えない
			try
			{
                // Blocks until other processes finish their copies, so no two processes copy the
                // same files at once.
                mtx.WaitOne();
				// 今実行している2ndbootと, workDir以下の2ndbootのバージョンを比較
				String copied2ndbootExe = GetCopied2ndBootExePath();
				// When no copy exists, the current files are copied into WorkDir.
				if (!File.Exists(copied2ndbootExe))
				{
					copyDownloaderFiles(Path.GetDirectoryName(AppUpdater.ExeName), Path.GetDirectoryName(copied2ndbootExe));
				}
				else
				{
					FileVersionInfo copied2ndbootVersion = FileVersionInfo.GetVersionInfo(copied2ndbootExe);
					String copied2ndbootVerCode = copied2ndbootVersion.FileVersion;
                    String currentVerCode = AppUpdater.Version.FileVersion;
                    // Version's constructor throws on a missing or malformed file version; the
                    // finally block still releases the mutex.
                    Version copied2ndbootNetVer = new Version(copied2ndbootVerCode);
                    Version currentNetVer = new Version(currentVerCode);
					

                    if (currentNetVer.CompareTo(copied2ndbootNetVer) > 0)
					{
						copyDownloaderFiles(Path.GetDirectoryName(AppUpdater.ExeName), Path.GetDirectoryName(copied2ndbootExe));
					}
                    else if (copied2ndbootNetVer.CompareTo(currentNetVer) > 0)
					{
						// Download
						String newerDir = Path.Combine(Path.GetDirectoryName(AppUpdater.ExeName), NEWER_DOWNLOADER_DIRNAME);
						Directory.CreateDirectory(newerDir);

						copyDownloaderFiles(AppUpdater.WorkDir, newerDir);
						return false;
					}
				}
				return true;
			}
			finally
			{
				mtx.ReleaseMutex();
				mtx.Close();
			}
		}

		/// <summary>
		/// 最新化モジュールのパスを返します
		/// </summary>
		public static String GetCopied2ndBootExePath()
		{
			Directory.CreateDirectory(AppUpdater.WorkDir);
			// Same file name as the running program, placed in WorkDir.
			return Path.Combine(AppUpdater.WorkDir, Path.GetFileName(AppUpdater.ExeName));
		}


		private const String NEWER_DOWNLOADER_DIRNAME = "__newer";


		/// <summary>
		/// 失敗してもリトライし続けるいやらしいメソッド
		/// </summary>
		/// <param name="action"></param>
		/// <param name="count"></param>
		static Boolean tryMultipleTimes(Action action, int count = 10)
		{
			Exception lastException = null;

			// Runs action up to count times, sleeping 100 ms after each failure; a count of 0
			// returns false without calling it.
			for (int i = 0; i < count; i++)
			{
				try
				{
					action();
					return true;
				}
				catch (Exception e)
				{
					// Logs a failure only when its message differs from the last logged one, so
					// repeats of the same error are logged once.
					if (lastException == null || e.Message != lastException.Message)
					{
						HBLog.Trace(LogLevel.SFCM_DBG_LVERROR, "Exception unknown {0}", e.ToString());
						lastException = e;
					}

					Thread.Sleep(100);
				}
			}

			return false;
		}

		static Boolean stableCopy(String src, String dst)
		{
			// Overwrites the destination, with up to 10 attempts.
			return tryMultipleTimes(() => File.Copy(src, dst, true), 10);
		}

		/// <summary>
		/// ダウンロード用ファイル一式をコピーする。
		/// </summary>
		/// <param name="destDir"></param>
		static void copyDownloaderFiles(String srcdir, String destDir)
		{
			String exefilename = Path.GetFileName(AppUpdater.ExeName);
			// For a program app.exe this is app.exe, app.exe.config and app.json, all overwritten.
			String[] copylist = {
				exefilename,
				exefilename + ".config",
				Path.GetFileNameWithoutExtension(exefilename) + ".json",
			};
			String[] copylistOverwriteOff = {
				"version.json",
			};
			foreach (String file in copylist)
			{
				String src = Path.Combine(srcdir, file),
					dst = Path.Combine(destDir, file);

				stableCopy(src, dst);
			}
			foreach (String file in copylistOverwriteOff)
			{
				String src = Path.Combine(srcdir, file),
					dst = Path.Combine(destDir, file);

				// version.json is copied only when absent, so a destination's own copy is kept.
				if (!File.Exists(dst))
				{
					stableCopy(src, dst);
				}
			}
		}

		internal static String getCommandLineArgs()
		{
			String commandLine = Environment.CommandLine.Trim();
			// Quoted path: for "C:\a b\x.exe" -p 1 the closing quote is found and "-p 1" is
			// returned.
			if (commandLine[0] == '"')
			{		// Skip prog path. quoted.
				return commandLine.Substring(commandLine.IndexOf('"', 1) + 1).TrimStart();
			}
			int firstspace = commandLine.IndexOfAny(new[] { ' ', '\t' });    // Skip prog path.
			if (firstspace >= 0)
			{
				// Unquoted path: for x.exe -p the text from the first space or tab, trimmed, gives
				// "-p".
				return commandLine.Substring(firstspace).TrimStart();
			}
			return commandLine;
		}



		/// <summary>
		/// 返却エラー情報にで何も詰められていない場合に、エラー情報を格納して返す
		/// </summary>
		/// <param name="bThreadWait"></param>
		/// <param name="e"></param>
		public void SetErrorMessageForDialogMessageIsNull(bool bThreadWait, Exception e)
		{
			if (bThreadWait)
			{
				// Waiting first ensures the background update has stopped writing UpdateErrorInfo
				// before it is examined.
				this.WaitForInstallationFinished();
			}

			// Only a missing key is replaced, so errors with a key are kept, while errors recorded
			// with no key, as after a declined dialog, become the generic E9003 with the exception
			// text.
			if (string.IsNullOrEmpty(this.UpdateErrorInfo.MessageKey))
			{
				//共通処理で実行事由を返すために、格納
				UpdateErrorInfo = new UpdateErrorInformation
				{
					HasError = true,
					MessageKey = "RMDWL_MSGID_E9003",
					MessageParams = new Object[] { e.ToString() }
				};
			}

		}
	}

}
