/*
 * A fixed-size modal dialog for choosing the folder where finished videos are stored. The text box
 * starts from cfg.OutputRoot and can be typed into or filled with the folder picker. Save copies
 * the trimmed text into OutputRoot and closes with OK, and the caller reads that field afterwards.
 * Nothing here checks or creates the folder.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace VideoSplicerClient {
  /// <summary>顶栏「设置」：可以把成片存放目录改到别的盘。</summary>
  public class SettingsForm : Form {
    TextBox txt;
    /// <summary>
    /// Assigned only by the Save button; after Cancel, or closing the window, it keeps its initial
    /// value.
    /// </summary>
    public string OutputRoot = "";

    public SettingsForm(ClientConfig cfg) {
      Text = "设置";
      StartPosition = FormStartPosition.CenterParent;
      FormBorderStyle = FormBorderStyle.FixedDialog;
      MaximizeBox = false; MinimizeBox = false;
      ClientSize = new Size(520, 170);
      Font = new Font("微软雅黑", 9.5f);

      Label lbl = new Label();
      lbl.Text = "成片存放目录（可以改到别的盘，注意留足空间）：";
      lbl.AutoSize = true; lbl.Location = new Point(18, 18); Controls.Add(lbl);

      txt = new TextBox(); txt.Text = cfg.OutputRoot;
      txt.Location = new Point(18, 46); txt.Size = new Size(400, 26); Controls.Add(txt);

      Button btnPick = new Button(); btnPick.Text = "选择…";
      btnPick.Location = new Point(426, 45); btnPick.Size = new Size(76, 28);
      btnPick.Click += delegate {
        FolderBrowserDialog fd = new FolderBrowserDialog();
        fd.Description = "选择成片存放目录";
        // The picker starts at the typed folder only if that folder exists; otherwise it opens at
        // its default location.
        if (Directory.Exists(txt.Text)) fd.SelectedPath = txt.Text;
        if (fd.ShowDialog(this) == DialogResult.OK) txt.Text = fd.SelectedPath;
      };
      Controls.Add(btnPick);

      Label tip = new Label();
      tip.Text = "成品只保存在这台电脑上，不会上传服务器。";
      tip.ForeColor = Color.Gray; tip.AutoSize = true;
      tip.Location = new Point(18, 80); Controls.Add(tip);

      Button ok = new Button(); ok.Text = "保存";
      ok.Location = new Point(330, 116); ok.Size = new Size(80, 30);
      // Trimming drops stray spaces around a typed or pasted path; setting DialogResult before
      // Close makes ShowDialog return OK.
      ok.Click += delegate { OutputRoot = txt.Text.Trim(); DialogResult = DialogResult.OK; Close(); };
      Controls.Add(ok);

      Button cancel = new Button(); cancel.Text = "取消";
      cancel.Location = new Point(420, 116); cancel.Size = new Size(80, 30);
      cancel.Click += delegate { DialogResult = DialogResult.Cancel; Close(); };
      Controls.Add(cancel);
    }
  }
}
