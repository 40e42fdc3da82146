/*
 * Windows Forms window that shows an UpdateMachine run. The constructor subscribes to the
 * machine's state, trace and stop events, Shown starts the run, and a timer polls the machine's
 * counters into the progress bar. Every event handler goes through OnUi, which posts the work to
 * the window's thread and drops it once the window is gone. The stop handler stores Success for
 * Program and sets _stopped, so closing the window cancels only a run that is still going.
 */
using System.Drawing;
using System.Windows.Forms;
using UpdateClient.Properties;

namespace UpdateClient
{
  public partial class FrmMain : Form
  {
    readonly UpdateMachine _updateMachine;
    bool _stopped;

    /// <summary>
    /// Resultado da atualização, para o código de saída.
    /// </summary>
    public bool Success { get; private set; }

    public FrmMain(UpdateMachine updateMachine)
    {
      InitializeComponent();
      picStatus.Image = Resources.Computer;

      _updateMachine = updateMachine;
      _updateMachine.OnChangeState += UpdateMachine_OnChangeState;
      _updateMachine.OnTrace += UpdateMachine_OnTrace;
      _updateMachine.OnStoppedProcess += UpdateMachine_OnStoppedProcess;
    }

    /// <summary>
    /// This is async void because it is an event handler. An exception from StartAsync is routed
    /// into the same stopped state that the machine reports on failure: Success stays false, the
    /// error icon shows, and the button turns into Fechar.
    /// </summary>
    private async void FrmMain_Shown(object sender, EventArgs e)
    {
      tmrProgress.Start();
      try
      {
        await _updateMachine.StartAsync();
      }
      catch (Exception ex)
      {
        UpdateMachine_OnStoppedProcess($"Erro na Atualização: \r\n\r\n{ex.Message}", false);
      }
    }

    // Os eventos da UpdateMachine chegam das tarefas de download e de instalação
    private void OnUi(Action action)
    {
      try
      {
        // BeginInvoke throws when there is no handle or the form is disposed, so an event that
        // arrives before the window is shown or after it is closed is simply dropped.
        if (IsDisposed || !IsHandleCreated)
          return;
        if (InvokeRequired)
          BeginInvoke(action);
        else
          action();
      }
      catch (InvalidOperationException)
      {
        // janela fechada no meio do caminho
      }
    }

    private void UpdateMachine_OnChangeState(UpdateMachine.States newState)
    {
      OnUi(() =>
      {
        switch (newState)
        {
          case UpdateMachine.States.Downloading:
          case UpdateMachine.States.Expanding:
            picStatus.Image = Resources.Updater;
            break;

          case UpdateMachine.States.Finished:
            picStatus.Image = Resources.UpdaterOk;
            break;
        }
      });
    }

    private void UpdateMachine_OnTrace(string traceLine)
    {
      OnUi(() => lblStatus.Text = traceLine);
    }

    private void UpdateMachine_OnStoppedProcess(string message, bool result)
    {
      OnUi(() =>
      {
        _stopped = true;
        Success = result;
        tmrProgress.Stop();
        if (result)
          progressBar.Value = progressBar.Maximum;
        picStatus.Image = result ? Resources.UpdaterOk : Resources.UpdaterError;
        lblStatus.Text = message;
        btnCancel.Text = "Fechar";
      });
    }

    private void tmrProgress_Tick(object sender, EventArgs e)
    {
      _updateMachine.UpdateProgress();
      var progress = _updateMachine.StatusProgress;
      // Scales the machine's counters to the bar's range, clamping Current to Maximum so the bar
      // never overflows. For example, Current 30 of Maximum 120 on a bar with Maximum 100 gives
      // 30*100/120 = 25. A Maximum of 0 leaves the bar at 0.
      progressBar.Value = progress.Maximum > 0
        ? (int)(Math.Min(progress.Current, progress.Maximum) * progressBar.Maximum / progress.Maximum)
        : 0;
    }

    private void btnCancel_Click(object sender, EventArgs e)
    {
      Close();
    }

    private void Panels_Paint(object sender, PaintEventArgs e)
    {
      Panel p = (Panel)sender;
      ControlPaint.DrawBorder3D(e.Graphics, new Rectangle(0, 0, p.Width, p.Height), Border3DStyle.Etched, Border3DSide.Top);
    }

    private void FrmMain_FormClosing(object sender, FormClosingEventArgs e)
    {
      // Closing before a stop was reported cancels the running machine. After a stop there is
      // nothing left to cancel.
      if (!_stopped)
        _updateMachine.Cancel();
    }
  }
}
