/*
 * Adds to the shared credential tree view model the flags for the selected managed account's
 * just-in-time enable and disable actions and for forcing a password rotation. Every flag starts
 * false and is only stored here; nothing in this class computes them.
 */
using Telreria.Unencrypted;

namespace Telreria.TechClient
{
  /// <summary>
  /// The managed accounts tree and list, plus the just-in-time and rotation actions of the selected
  /// account.
  /// </summary>
  public class ManagedPasswordsViewModel : PasswordsTreeViewModel<UnencryptedManagedAccount>
  {
    private bool jitCanShow = false;
    public bool JitCanShow { get => jitCanShow; set => SetProperty(ref jitCanShow, value); }

    private bool jitCanEnable = false;
    public bool JitCanEnable { get => jitCanEnable; set => SetProperty(ref jitCanEnable, value); }

    private bool jitCanDisable = false;
    public bool JitCanDisable { get => jitCanDisable; set => SetProperty(ref jitCanDisable, value); }

    /// <summary>
    /// Kept apart from JitCanEnable and JitCanDisable, so setting one leaves the others unchanged.
    /// </summary>
    private bool jitButtonsEnabled = false;
    public bool JitButtonsEnabled { get => jitButtonsEnabled; set => SetProperty(ref jitButtonsEnabled, value); }

    private bool canForcePasswordRotationRequest = false;
    public bool CanForcePasswordRotationRequest { get => canForcePasswordRotationRequest; set => SetProperty(ref canForcePasswordRotationRequest, value); }
  }
}
