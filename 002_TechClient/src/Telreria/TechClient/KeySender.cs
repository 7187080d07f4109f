/*
 * Types a username and/or password into whichever window has focus after a countdown, on a
 * background thread. SetSendKeys stores the credential, reads the delay options and starts
 * KeySenderFunction with a cancellation token. ResetSendKeys stops that thread and clears the
 * stored text. The worker reports progress through the host control's SetMessage and restores its
 * button labels when it finishes. CurrentSecondsRemaining is shared with the UI thread and serves
 * as both the countdown and the go/no-go flag, so setting it to -1 from outside stops the
 * countdown and any remaining keystrokes.
 */
using System;
using System.Threading;
using WindowsInput;
using WindowsInput.Native;

namespace Telreria.TechClient
{

  public class KeySender
  {
    private readonly MainWindow MainWindow;
    private readonly PasswordControlInterface HostControl;

    private Thread? KeySenderThread;
    private CancellationTokenSource? KeySenderCancellationTokenSource;

    /// <summary>
    /// Written by the UI thread in SetSendKeys and ResetSendKeys and read by the worker thread,
    /// hence volatile.
    /// </summary>
    private volatile string UserNameToSend = "";
    private volatile string PasswordToSend = "";
    private volatile int CurrentSecondsRemaining = -1;
    // set to -1 to disallow sending, >= 0 to allow

    public KeySender(PasswordControlInterface hostControl) 
    { 
      // Read from the application at construction, so a KeySender must be created after the main
      // window has been assigned.
      MainWindow = (MainWindow)System.Windows.Application.Current.MainWindow; 
      HostControl = hostControl;
    }

    private void SetMessage(string message = "")
    {
      HostControl.SetMessage(message);
    }

    private void ResetAllButtonTexts()
    {
      HostControl.ResetAllButtonTexts();
    }

    public void CancelSend()
    {
      ResetSend();
    }

    public void ResetSend()
    {
      ResetSendKeys();
    }

    private void KeySenderFunction(object? obj)
    {
      if (obj == null) return;
      CancellationToken cancellationToken = (CancellationToken)obj;         

      try
      {
        // Taken once at thread start, so the 10-second limit below counts from when sending was
        // requested, not from when this window became active.
        DateTime waitingStarted = DateTime.Now;
        WaitingMessage waitingMessage = new WaitingMessage();
        while (CurrentSecondsRemaining > 0 && !cancellationToken.IsCancellationRequested)
        {
          // While this application's own window is active and the option is set, the countdown
          // pauses and a spinner frame is shown every 150 ms instead, since keystrokes would land
          // in this window.
          if (MainWindow.CachedIsActive && MainWindow.StartCountDownOnFocusChange)
          {
            SetMessage(waitingMessage.Message);
            if (cancellationToken.IsCancellationRequested)
              break;
            cancellationToken.WaitHandle.WaitOne(new TimeSpan(0, 0, 0, 0, 150));
            if ((DateTime.Now - waitingStarted).TotalSeconds > 10.0)
            {
              // -1 ends the loop and fails the == 0 check below, so nothing is typed.
              CurrentSecondsRemaining = -1;
              SetMessage("Aborting");
            }
          }
          else
          {
            // Example with SendDelay 3: shows 3, 2 and 1 a second apart, then the loop exits at 0.
            // A delay of 0 skips the loop and sends at once; a negative delay sends nothing.
            SetMessage(CurrentSecondsRemaining.ToString());
            --CurrentSecondsRemaining;
            if (cancellationToken.IsCancellationRequested)
              break;
            cancellationToken.WaitHandle.WaitOne(new TimeSpan(0, 0, 1));
          }
        }
        if (CurrentSecondsRemaining == 0 && !cancellationToken.IsCancellationRequested)
        {
          // Focus is still on this application, so typing is refused.
          if (MainWindow.CachedIsActive)
          {
            SetMessage("Aborting");
          }
          else 
          {
            SetMessage("Sending...");
            InputSimulator sim = new InputSimulator();
            // Each step rechecks cancellation and the counter, so a ResetSendKeys in the middle
            // stops the remaining keystrokes. With both values set it types username, Tab,
            // password, Enter; with only one set it types just that text, with no Tab or Enter.
            if (!cancellationToken.IsCancellationRequested && CurrentSecondsRemaining == 0 && 
              UserNameToSend.Length > 0 && !InputSimulatorHelper.SendTextAsKeyStrokes(sim, UserNameToSend, MainWindow))
            {
              // Returns before the cleanup below, so "Aborted" stays shown.
              SetMessage("Aborted");
              return;
            }
            if (!cancellationToken.IsCancellationRequested && CurrentSecondsRemaining == 0 && 
              UserNameToSend.Length > 0 && PasswordToSend.Length > 0) 
            { 
              InputSimulatorHelper.SendKey(sim, VirtualKeyCode.TAB); 
              InputSimulatorHelper.KeyBoardTabDelay(sim);
            }
            if (!cancellationToken.IsCancellationRequested && CurrentSecondsRemaining == 0 && 
              PasswordToSend.Length > 0 && !InputSimulatorHelper.SendTextAsKeyStrokes(sim, PasswordToSend, MainWindow))
            {
              SetMessage("Aborted");
              return;
            }
            if (!cancellationToken.IsCancellationRequested && CurrentSecondsRemaining == 0 && 
              UserNameToSend.Length > 0 && PasswordToSend.Length > 0) 
              InputSimulatorHelper.SendKey(sim, VirtualKeyCode.RETURN);
            SetMessage("...Sent");
          }
        }
        // Keeps the final status visible briefly before clearing it and restoring the button
        // labels. Both steps are skipped after a cancel.
        if (!cancellationToken.IsCancellationRequested)
          cancellationToken.WaitHandle?.WaitOne(new TimeSpan(0, 0, 0, 0, 250));
        if (!cancellationToken.IsCancellationRequested)
        {
          SetMessage("");
          ResetAllButtonTexts();
        }
      }
      catch (Exception e)
      {
        MainWindow.LogMessage("KeySenderFunction encountered an exception: '" + e.Message + "'.", BasicLogger.LogLevels.Debug);
      }
    }

    private void ResetSendKeys()
    {
      if (KeySenderThread != null)
      {
        // Order matters: -1 first so the worker's checks fail, then Cancel wakes its WaitOne, then
        // a wait of at most 250 ms for the thread to end before the token source is disposed.
        CurrentSecondsRemaining = -1;
        KeySenderCancellationTokenSource?.Cancel();
        KeySenderThread.Join(new TimeSpan(0, 0, 0, 0, 250));
        KeySenderThread = null;

        KeySenderCancellationTokenSource?.Dispose();
        KeySenderCancellationTokenSource = null;

        SetMessage("");
      }
      UserNameToSend = "";
      PasswordToSend = "";
      CurrentSecondsRemaining = -1;
    }

    public void SetSendKeys(string[] credentials)
    {
      // Needs at least two elements: index 0 is the username and index 1 the password.
      SetSendKeys(credentials[0], credentials[1]);
    }
    public void SetSendKeys(string user, string password)
    {
      UserNameToSend = user;
      PasswordToSend = password;
      CurrentSecondsRemaining = MainWindow.Options.GetOptionInt("SendDelay");
      InputSimulatorHelper.SetKeyboardDelay(MainWindow.Options.GetOptionInt("KeyboardDelay"));
            
      // execute this code on a separate thread
      KeySenderCancellationTokenSource = new CancellationTokenSource();
      // SendCredential calls ResetSend before this, so an earlier worker is stopped before these
      // fields are replaced. The token is passed as the thread's start argument.
      KeySenderThread = new Thread(KeySenderFunction);
      KeySenderThread.Start(KeySenderCancellationTokenSource.Token);
    }
  }
}
