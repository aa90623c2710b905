using System.Windows.Forms;

namespace FBoxOpcServer.Helper
{
  /// <summary>
  /// All three dialogs share the same caption and block until the user closes them, so call them
  /// only from the UI thread.
  /// </summary>
  public class MessageBoxUtil
  {
    /// <summary>
    /// 消息提示框
    /// </summary>
    /// <param name="message">提示消息</param>
    public static void ShowMessageBoxInfo(string message)
    {
      MessageBox.Show(message, "温馨提示:", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
    }

    /// <summary>
    /// 警告提示框
    /// </summary>
    /// <param name="message">警告消息</param>
    public static void ShowMessageBoxError(string message)
    {
      MessageBox.Show(message, "温馨提示:", MessageBoxButtons.OK, MessageBoxIcon.Error);
    }

    /// <summary>
    /// 质问确认提示框
    /// </summary>
    /// <param name="message">提问消息</param>
    /// <returns> 当用户单击确认可执行方法 else 放弃操作 </returns>
    public static DialogResult ShowMessageBoxQuestion(string message)
    {
      // Callers should act only on DialogResult.OK; closing the dialog returns Cancel.
      return MessageBox.Show(message, "温馨提示:", MessageBoxButtons.OKCancel, MessageBoxIcon.Question);
    }
  }
}
