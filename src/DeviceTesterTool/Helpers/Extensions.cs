using System;

namespace DeviceTesterTool.Helpers
{
  public static class Extensions
  {
    /// <summary>
    /// The parameter is already a copy of the delegate, so a handler removed after the null check is
    /// not invoked as null.
    /// </summary>
    public static void Raise<T>(this EventHandler<T> handler, object sender, T args) where T : EventArgs
    {
      if (handler != null)
      {
        handler(sender, args);
      }
    }
  }
}
