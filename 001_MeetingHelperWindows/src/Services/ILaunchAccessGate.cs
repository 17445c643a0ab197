/*
 * This asynchronous contract covers authorizing a launch, starting a trial, redeeming a voucher
 * code and validating access. Each method returns a LicenseAccessResult and accepts an optional
 * cancellation token.
 */
namespace MeetingHelper.Windows.Services;

public interface ILaunchAccessGate
{
    Task<LicenseAccessResult> AuthorizeLaunchAsync(CancellationToken cancellationToken = default);
    Task<LicenseAccessResult> StartTrialAsync(CancellationToken cancellationToken = default);
    Task<LicenseAccessResult> RedeemVoucherAsync(string code, CancellationToken cancellationToken = default);
    Task<LicenseAccessResult> ValidateAsync(CancellationToken cancellationToken = default);
}
