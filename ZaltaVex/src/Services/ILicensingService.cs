/*
 * Declares licence activation from an email and key, and the licence states from trial to
 * activated.
 */
namespace ZaltaVex.Services;

using System.Threading;
using System.Threading.Tasks;

public interface ILicensingService
{
    Task<ActivationResult> ActivateAsync(string email, string key, CancellationToken cancellationToken = default);
}

public enum LicenceState
{
    Trial,
    TrialEndingSoon,
    TrialExpired,
    Activated
}
