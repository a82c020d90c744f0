/*
 * Checks a serial device port and talks to it by name on background tasks, each bounded by a
 * caller timeout in milliseconds. The two polling methods open and close a fresh DevicePort in a
 * tight loop until opening fails or succeeds. WriteToPortUntilResponse writes a command repeatedly
 * until the reply contains an expected text. Each of the three timed methods races its worker task
 * against Task.Delay on a shared CancellationTokenSource; whichever finishes first, the source is
 * cancelled, so the loser stops.
 */
using System;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using log4net;
using Newtonsoft.Json;
using RestSharp;

namespace DeviceTesterTool.Helpers
{
  public class ComPortUtils
  {
    /// <summary>
    /// Logger named after ComPortUtils.
    /// </summary>
    private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

    /// <summary>
    /// Returns true once opening the port throws, and false if it still opens after timeout ms; for
    /// example, timeout 5000 with a port that keeps opening gives false after about 5 s.
    /// </summary>
    public static async Task<bool> PollPortUntilUnAvailable(string portName, int timeout)
    {
      var cts = new CancellationTokenSource();
      var token = cts.Token;

      Task task = Task.Factory.StartNew(() =>
          {
            bool unAvailable = false;
            DevicePort p = new DevicePort(portName);
            // Ends when an Open throws or the token is cancelled by the timeout branch.
            while (!unAvailable && !token.IsCancellationRequested)
            {
              try
              {
                p.Open();
                unAvailable = false;
              }
              catch (Exception)
              {
                unAvailable = true;
              }
              finally
              {
                // Runs after every attempt, successful or not, so the next iteration starts from a
                // closed port.
                p.Close();
              }
            }
          }, token);

      // The token is shared with Task.Delay, so cancelling after the worker wins also ends the
      // pending delay.
      if (await Task.WhenAny(task, Task.Delay(timeout, token)) == task)
      {
        cts.Cancel();
        // Awaiting rethrows any exception the worker raised.
        await task;
        return true;
      }
      else
      {
        cts.Cancel();
        return false;
      }
    }

    /// <summary>
    /// Reports false only when constructing or closing the port throws; the message is logged.
    /// </summary>
    public static async Task<bool> ClosePort(string port)
    {
      bool succes = false;

      await Task.Factory.StartNew(() =>
      {
        try
        {
          DevicePort p = new DevicePort(port);
          p.Close();
          succes = true;
          log.Info("Port closed succesfully");
        }
        catch (Exception e)
        {
          log.Error(e.Message);
          succes = false;
        }
      });
      return succes;
    }

    /// <summary>
    /// Mirror of PollPortUntilUnAvailable: loops while Open throws and returns true on the first
    /// successful open within timeout ms.
    /// </summary>
    public static async Task<bool> PollPortUntilAvailable(string portName, int timeout)
    {
      var cts = new CancellationTokenSource();
      var token = cts.Token;

      Task task = Task.Factory.StartNew(() =>
          {
            bool unAvailable = true;
            DevicePort p = new DevicePort(portName);
            while (unAvailable && !token.IsCancellationRequested)
            {
              try
              {
                p.Open();
                unAvailable = false;
              }
              catch (Exception)
              {
                unAvailable = true;
              }
              finally
              {
                p.Close();
              }
            }
          }, token);

      bool success;
      if (await Task.WhenAny(task, Task.Delay(timeout, token)) == task)
      {
        success = true;
        cts.Cancel();
        await task;
      }
      else
      {
        cts.Cancel();
        success = false;
      }
      return success;
    }

    /// <summary>
    /// Opens the port once and returns true only if some single read contains result before timeout
    /// ms and before writeRetries failed attempts.
    /// </summary>
    public static async Task<bool> WriteToPortUntilResponse(string portName, int timeout, int writeRetries, string command, string result)
    {
      bool success = false;

      var cts = new CancellationTokenSource();
      var token = cts.Token;

      Task task = Task.Factory.StartNew(() =>
      {
        string readdata;
        DevicePort p = new DevicePort(portName);
        try
        {
          readdata = "";
          p.Open();
          p.ClearBuffer();

          log.Info("Port opened succesfully");

          int retries = 0;
          // Only attempts that throw increase retries, so writes that succeed without a match
          // repeat until the timeout cancels the token; each read replaces readdata, so result
          // must appear within one read.
          while ((!readdata.Contains(result)) && (writeRetries > retries) && !token.IsCancellationRequested)
          {
            try
            {
              // Sends a line break first, then waits 100 ms before the command and 300 ms before
              // reading, giving the device time to answer.
              p.Write("\n\r");
              Thread.Sleep(100);
              p.Write(command);
              Thread.Sleep(300);
              readdata = p.ReadExisting();
            }
            catch (Exception e)
            {
              retries++;
              log.Error(String.Format("{0} - write retry {1}/{2}", e.Message, retries, writeRetries));
            }
          }

          success = readdata.Contains(result);
        }
        catch (Exception e)
        {
          success = false;
          log.Error(e.Message);
        }
        finally
        {
          // Always runs, including when Open or ClearBuffer threw.
          p.Close();
        }

      }, token);

      if (await Task.WhenAny(task, Task.Delay(timeout, token)) == task)
      {
        cts.Cancel();
        await task;
      }
      else
      {
        cts.Cancel();
        // On timeout the worker may still be running; the method reports failure regardless of its
        // outcome.
        success = false;
      }

      log.Info(success ? "Success" : "Failed");
      return success;
    }
  }
}
