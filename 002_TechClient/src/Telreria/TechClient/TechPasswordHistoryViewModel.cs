/*
 * Binds the tech password archive list to the shared credential list state, adding nothing of its
 * own.
 */
#region Using Directives

using System.Windows;
using System.Windows.Controls;
using Telreria.Unencrypted;

#endregion Using Directives
namespace Telreria.TechClient
{
    public class TechPasswordHistoryViewModel : PasswordsViewModel<UnencryptedArchiveTechPassword>
    {
    }
}
