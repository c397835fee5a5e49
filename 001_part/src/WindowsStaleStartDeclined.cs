/// <summary>
/// A cancellation exception that signals its case by type alone, with no message.
/// </summary>
internal sealed class WindowsStaleStartDeclined : System.OperationCanceledException {
  public WindowsStaleStartDeclined() {
  }
}
