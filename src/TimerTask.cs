using System;
using System.Threading;
using System.Threading.Tasks;
using Mobile4.PlatformWrappers;
using Microsoft.AppCenter.Crashes;
using Microsoft.AppCenter.Analytics;

namespace Mobile4
{
  /// <summary>
  /// Singleton class which allows to run regulary updates of wokflows.
  /// </summary>
  public class TimerTask
  {
    private static TimerTask singleton;

    private int foregroundTimeSpan;

    private const int defaultForegroundTimeSpan = 10000;

    private CancellationTokenSource tokenSource;

    private OrganizationWrapper organizationWrapper;

    public Action<object> WorkflowUpdated;

    private TimerTask()
    {

    }

    /// <summary>
    /// Creates singleton.
    /// </summary>
    public static TimerTask Instance
    {
      get
      {
        if (singleton == null)
        {
          singleton = new TimerTask();
        }
        return singleton;
      }
    }

    /// <summary>
    /// Specify if connected platform supports workflow features.
    /// </summary>
    public bool IsWorkflowLicenseInstalled { get; set; }

    /// <summary>
    /// Specify in ms timespan of time task loop when app is in foreground.
    /// </summary>
    public int ForegroundTimeSpan
    {
      set
      {
        this.foregroundTimeSpan = value;
      }
    }

    public static SemaphoreSlim Semaphore = new SemaphoreSlim(1, 1);

    public bool IsRunning => tokenSource != null;

    public OrganizationWrapper OrganizationWrapper => organizationWrapper;

    /// <summary>
    /// Starts regular workflow updates.
    /// </summary>
    public void Start(OrganizationWrapper organizationWrapper)
    {
      if (tokenSource != null)
        return;
      tokenSource = new CancellationTokenSource();
      this.organizationWrapper = organizationWrapper;
      var token = tokenSource.Token;

      var task = LoopAsync(token).GetAwaiter();
      task.OnCompleted(() => { try { task.GetResult(); } catch {}});
    }

    /// <summary>
    /// Runs update requests according to specified timespans.
    /// </summary>
    /// <param name="token">cancellation token</param>
    private async Task LoopAsync(CancellationToken token)
    {
      var connector = Connect.Connector.Instance;

      while (!token.IsCancellationRequested)
      {
        if (connector.IsLoggedIn)
        {
            await Semaphore.WaitAsync();
            try
            {
              await organizationWrapper.UpdateWorkflowsAsync(token);
            }
            catch { }
            finally
            {
                Semaphore.Release();
            }
            WorkflowUpdated?.Invoke(this);
        }
        else
        {
          Stop();
        }

        if (!token.IsCancellationRequested)
        {
          var timeSpan = this.foregroundTimeSpan > 0 ? this.foregroundTimeSpan : defaultForegroundTimeSpan;
          await Task.Delay(timeSpan, token);
        }
      }
    }

    /// <summary>
    /// Signalize cancellation token.
    /// </summary>
    public void Stop()
    {
      if (tokenSource != null)
      {
        tokenSource.Cancel();
        tokenSource = null;
      }
    }
  }
}
