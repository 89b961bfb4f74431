/*
 * Draws a flat owner-painted button in one of two styles: blue background with white text, or
 * white background with blue text and a blue border. MakeStyle turns the hover, focus, blue-mode
 * and keyboard-cue flags into the background color and cached brush and pens. Each event that
 * changes a flag sets it, calls MakeStyle and repaints. OnPaint only reads the cached objects, so
 * MakeStyle must run after any flag change before the next paint, and Dispose releases them.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Windows.Forms;


namespace _2ndboot
{
    //フラットなボタンの定義
    public class FlatButton : Button
    {
        // Button表示色
        private Color m_TextColorBlue = Constant.TEXT_COLOR_BLUE;
        /// <summary>
        /// Per-instance copies of the shared Constant colors, read by MakeStyle.
        /// </summary>
        private Color m_TextColorWhite = Constant.TEXT_COLOR_WHITE;
        private Color m_BkgColorWhite = Constant.BKG_COLOR_WHITE;
        private Color m_BkgColorWhiteHover = Constant.BKG_COLOR_WHITE_HOVER;
        private Color m_BkgColorBlue = Constant.BKG_COLOR_BLUE;
        private Color m_BkgColorBlueHover = Constant.BKG_COLOR_BLUE_HOVER;
        private Color m_BorderColorBlue = Constant.BORDER_COLOR_BLUE;
        private Color m_FocusBorderColorWhite = Constant.FOCUS_BORDER_COLOR_WHITE;
        private Color m_FocusBorderColorGrey = Constant.FOCUS_BORDER_COLOR_GREY;

        // ボタンの表示状態
        private bool m_IsMouseHover;    // マウスがボタンの上にあるか
        private bool m_IsBlueMode;      // ボタン表示モード（地色：青）
        private bool m_IsFocus;         // フォーカスが当たっているか

        // パラメータ
        private bool m_ShowKeyboard;    // ホットキーのアンダーバーを表示するかどうか

        // ペン・ブラシ
        private Brush m_TextBrush;      // 文字描画用ブラシ
        private Pen m_BorderPen;        // ボタンの枠描画用ペン
        private Pen m_FocusBorderPen;   // フォーカス枠取得時の枠描画用ペン

        // パラメータ
        private StringFormat m_StringFormat;    // 文字描画用のパラメータ
        private Color m_BkgColor = Color.Empty;        // ボタン背景色
        private Rectangle m_ClientRect = Rectangle.Empty;      // コントロールのサイズと同じ矩形
        private RectangleF m_ClientRectF = RectangleF.Empty;    // コントロールのサイズと同じ矩形(小数点可)

        //コンストラクタ
        public FlatButton()
        {
            // Sets the default size of 156 by 29 pixels.
            InitializeComponent();

            // 文字描画設定
            this.m_StringFormat = new StringFormat();
            this.m_StringFormat.Alignment = StringAlignment.Center;     //中央寄せにする
            this.m_StringFormat.FormatFlags = StringFormatFlags.NoWrap;
            this.m_StringFormat.LineAlignment = StringAlignment.Center;     //行当たりの真ん中に表示する
            this.m_StringFormat.HotkeyPrefix = m_ShowKeyboard ? HotkeyPrefix.Show : HotkeyPrefix.Hide;    //文字列の先頭に"&"がついていたら下線を引く

            // 表示スタイル決定
            MakeStyle();
        }

        /// <summary>
        /// Recomputes the drawing state from the flags; for example white mode under the mouse uses
        /// the (216, 230, 243) hover color. The border pen is rebuilt only in white mode and the
        /// focus pen only while focused, and OnPaint uses each only under the same condition.
        /// </summary>
        void MakeStyle()
        {
            if (!this.m_IsMouseHover)
            {
                this.m_BkgColor = this.m_IsBlueMode ? this.m_BkgColorBlue : this.m_BkgColorWhite;
            }
            else
            {
                this.m_BkgColor = this.m_IsBlueMode ? this.m_BkgColorBlueHover : this.m_BkgColorWhiteHover;
            }

            // ホットキーのアンダーバーを表示する/しないの設定
            this.m_StringFormat.HotkeyPrefix = this.m_ShowKeyboard ? HotkeyPrefix.Show : HotkeyPrefix.Hide;

            // ボタン背景の色によって表示する文字色を変える
            Color textColor = m_IsBlueMode ? this.m_TextColorWhite : this.m_TextColorBlue;
            // A new brush is created on every call, and the previous one is disposed.
            if (this.m_TextBrush != null) this.m_TextBrush.Dispose();
            this.m_TextBrush = new SolidBrush(textColor);

            // 地色:白で描画する場合は枠線を描画する
            if (!this.m_IsBlueMode)
            {
                if (this.m_BorderPen != null) this.m_BorderPen.Dispose();
                this.m_BorderPen = new Pen(this.m_BorderColorBlue, 2.0F);
            }

            // Focus:true　のとき
            if (this.m_IsFocus)
            {
                // フォーカスが当たっている = ボタンが押せるとき点線の枠で当たっているのが分かる
                Color color = this.m_IsBlueMode ? this.m_FocusBorderColorWhite : this.m_FocusBorderColorGrey;
                float[] dashPattern = new float[2] { 2, 2 };   //1つ目の2　= 表示する分,　2つ目の2 = 表示しない分
                if (this.m_FocusBorderPen != null) this.m_FocusBorderPen.Dispose();
                this.m_FocusBorderPen = new Pen(color);
                this.m_FocusBorderPen.DashPattern = dashPattern;
            }
            // TabStop is re-enabled on every restyle.
            this.TabStop = true;
            // ガベージコレクションを実行
            GC.Collect();
        }

        // 再描画による画面のちらつきを防ぐために、OnPaintBackgroundをOverride
        protected override void OnPaintBackground(PaintEventArgs e)
        {}

        // 独自のボタンを描画する
        protected override void OnPaint(PaintEventArgs e)
        {
            // アンチエイリアスを使用し、描画の画質をあげる
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;

            // ボタンの色を指定色に変える
            e.Graphics.Clear(m_BkgColor);

            // 文字列描画
            e.Graphics.DrawString(Text, Font, m_TextBrush, m_ClientRectF, m_StringFormat);

            // 地色が白の場合ボタンに外枠をつける
            if (!this.m_IsBlueMode) e.Graphics.DrawRectangle(this.m_BorderPen, 0, 0, Width - 1, Height - 1);

            // The dashed frame sits 4 pixels inside the edges: on a 156x29 button it starts at (4,
            // 4) with width 147 and height 20.
            if (m_IsFocus)
            {   // フォーカスが当たっているとき点線の枠を描画する
                int focusMargin = 4;
                e.Graphics.DrawRectangle(this.m_FocusBorderPen, focusMargin, focusMargin,
                    this.Width - 2 * focusMargin - 1, this.Height - 2 * focusMargin - 1);
            }
        }

        // GotFocusイベント処理（フォーカスが当たっているとき）をOverride
        protected override void OnGotFocus(EventArgs e)
        {
            //親コントロールのOn GotFocusを呼び出す
            base.OnGotFocus(e);

            // The flag is set before MakeStyle so the focus pen exists before the repaint that
            // draws it.
            this.m_IsFocus = true;

            // 表示スタイル設定
            this.MakeStyle();

            // 再描画する
            this.Refresh();
        }

        // LostFocusイベント処理（フォーカスが当たっていないとき）をOverride
        protected override void OnLostFocus(EventArgs e)
        {
            //親コントロールのOn LostFocusを呼び出す
            base.OnLostFocus(e);

            this.m_IsFocus = false;

            // 表示スタイル設定
            this.MakeStyle();

            // 再描画する
            this.Refresh();
        }

        // MouseMoveイベント処理（マウスがボタンの上に来ているとき）をOverride
        protected override void OnMouseMove(MouseEventArgs e)
        {
            // Only the first move after entering restyles and repaints; later moves do nothing
            // until OnMouseLeave clears the flag.
            if (!this.m_IsMouseHover)
            {
                this.m_IsMouseHover = true;
                this.MakeStyle();
                this.Refresh();
            }
        }

        // MouseLeaveイベント処理をOverride
        protected override void OnMouseLeave(EventArgs e)
        {
            this.m_IsMouseHover = false;
            this.MakeStyle();
            this.Refresh();
        }

        // ChangeUICuesイベント処理をOverride
        protected override void OnChangeUICues(UICuesEventArgs e)
        {
            // 親クラスのOnChangeUICues()メソッドをコール
            base.OnChangeUICues(e);

            // ショートカットキーを表示するかどうかを設定
            this.m_ShowKeyboard = e.ShowKeyboard;

            // 表示スタイル設定
            this.MakeStyle();

            //再描画
            this.Refresh();

        }


        // コントロールのサイズが変更されたとき
        protected override void OnSizeChanged(EventArgs e)
        {
            // 親クラスのOnSizeChanged()メソッドをコール
            base.OnSizeChanged(e);

            // クライアント矩形更新
            this.m_ClientRect.Location = Point.Empty;
            // The float rectangle is the layout box DrawString centers the text in, so it must
            // follow the control size.
            this.m_ClientRect.Width = this.Width;
            this.m_ClientRect.Height = this.Height;
            this.m_ClientRectF.Location = PointF.Empty;
            this.m_ClientRectF.Width = this.Width;
            this.m_ClientRectF.Height = this.Height;
        }

        /// <summary>
        /// ブルーモードかどうか
        /// </summary>
        public bool BlueMode
        {
            get { return m_IsBlueMode; }
            set
            {
                // Restyles without repainting; the new look shows at the next paint.
                m_IsBlueMode = value;
                this.MakeStyle();
            }
        }

        /// <summary>
        /// Text is kept in this property rather than in the base Button, and OnPaint draws this
        /// value.
        /// </summary>
        public override string Text { get; set; }

        //フォント
        public override Font Font
        {
            get { return base.Font; }
            set
            {
                // OnPaint reads Font directly at each paint.
                base.Font = value;
                MakeStyle();
            }
        }

        private IContainer components = null;

        /// <summary>
        /// 使用中のリソースをすべてクリーンアップします。
        /// </summary>
        /// <param name="disposing">マネージ リソースが破棄される場合 true、破棄されない場合は false です。</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            if (disposing)
            {
                if (m_TextBrush != null) m_TextBrush.Dispose();
                if (m_BorderPen != null) m_BorderPen.Dispose();
                if (m_FocusBorderPen != null) m_FocusBorderPen.Dispose();
                // Created in the constructor, so it is disposed without a null check.
                m_StringFormat.Dispose();
            }
            base.Dispose(disposing);
        }

        #region コンポーネント デザイナーで生成されたコード

        /// <summary>
        /// デザイナー サポートに必要なメソッドです。このメソッドの内容を
        /// コード エディターで変更しないでください。
        /// </summary>
        private void InitializeComponent()
        {
            this.SuspendLayout();
            // 
            // FlatButton
            // 
            this.Name = "FlatButton";
            this.Size = new System.Drawing.Size(156, 29);
            this.ResumeLayout(false);

        }

        #endregion
    }
}
