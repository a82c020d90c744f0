using System;

namespace DeviceTesterTool.Helpers
{
  public static class Extensions
  {
    /// <summary>
    /// Copies the delegate first so a handler removed after the null check is not invoked as null.
    /// </summary>
    public static void Raise<T>(this EventHandler<T> handler, object sender, T args) where T : EventArgs
    {
      var tempHandler = handler;
      if (tempHandler != null)
      {
        tempHandler(sender, args);
      }
    }
  }
}
