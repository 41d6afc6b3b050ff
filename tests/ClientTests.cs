/*
 * Tests for the licensing client: licence files, activation, reset files and mail sending. OwnKey
 * is a fresh P-256 key made each run, which the program's own trusted keys do not hold, so
 * anything it signs must fail a check against those keys.
 */
using System.Security.Cryptography;
using Renvivo.Licensing.Client;
using Renvivo.Licensing.Domain;

namespace KhataGST.Tests;

public class ClientTests
{
    static readonly ECDsa OwnKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    static readonly LicencePayload Gold = new() { LicenceId = "L1", Edition = Edition.Gold, SupportExpiresOn = new(2030, 1, 1) };

    [Fact]
    public async Task Licence_files_not_signed_by_the_trusted_key_leave_the_install_unlicensed()
    {
        var dir = TestKit.TempDir();
        var service = new LicenceService(dir, new HttpClient(), null, null);
        await service.LoadAsync();
        Assert.False(service.IsLicensed);

        // Signed with OwnKey, the licence file fails with BadSignature and no payload, and loading
        // it still leaves the install unlicensed with no Status.
        File.WriteAllText(Path.Combine(dir, LicenceService.FileName), TestKit.Signed("AKL1", Gold, OwnKey));
        Assert.Equal(LicenceVerifyResult.BadSignature, service.VerifyFile(LicenceEnvelope.ReadFile(Path.Combine(dir, "renvivo.lic"))!, out var p));
        Assert.Null(p);
        await service.LoadAsync();
        Assert.False(service.IsLicensed);
        Assert.Null(service.Status);

        // AKL2 is signed by the untrusted key yet gives TooNewForApp rather than BadSignature, so
        // the format is checked before the signature.
        Assert.Equal(LicenceVerifyResult.TooNewForApp, service.VerifyFile(LicenceEnvelope.Parse(TestKit.Signed("AKL2", Gold, OwnKey))!, out _));
        File.WriteAllText(Path.Combine(dir, "junk.lic"), "not a licence");
        Assert.Null(LicenceEnvelope.ReadFile(Path.Combine(dir, "junk.lic")));
        // Parse accepts only the AKL header, so a well-formed reset file yields null.
        Assert.Null(LicenceEnvelope.Parse(TestKit.Signed("AKR1", Gold, OwnKey)));
    }

    [Fact]
    public async Task Activation_against_an_unreachable_server_fails_with_a_sentence_and_writes_nothing()
    {
        var dir = TestKit.TempDir();
        var http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{TestKit.ClosedPort()}/") };
        // Nothing listens on the closed port; the error is expected to be a full sentence and no
        // licence file is written.
        var (ok, error) = await new LicenceService(dir, http, null, null).ActivateAsync("L1", "KEY", "1.0");
        Assert.False(ok);
        Assert.EndsWith(".", error);
        Assert.False(File.Exists(Path.Combine(dir, LicenceService.FileName)));
    }

    [Fact]
    public void ResetToken_checks_header_format_signature_kind_machine_and_expiry_in_that_order()
    {
        var keys = new[] { TestKit.PublicKey(OwnKey) };
        var today = new DateOnly(2026, 6, 1);
        var good = new ResetPayload { Kind = "pin-reset", MachineCode = "AAAA-BBBB-CCCC-DDDD", ExpiresOn = today, Nonce = "n1" };
        // Check signs a payload under the given header with OwnKey unless another key is passed,
        // and verifies it against OwnKey's public key for today plus days, so each case below
        // changes one thing and shows which check catches it first.
        ResetTokenResult Check(string header, ResetPayload p, ECDsa? key = null, string machine = "AAAABBBBCCCCDDDD", int days = 0)
            => ResetToken.Verify(ResetToken.FromFileText(TestKit.Signed(header, p, key ?? OwnKey)), keys, machine, today.AddDays(days), out _);

        Assert.Equal(ResetTokenResult.Unreadable, ResetToken.Verify(ResetToken.FromFileText("junk"), keys, "", today, out _));
        Assert.Equal(ResetTokenResult.WrongToken, Check("AKL1", good));
        Assert.Equal(ResetTokenResult.TooNew, Check("AKR2", good));
        Assert.Equal(ResetTokenResult.Tampered, Check("AKR1", good, ECDsa.Create(ECCurve.NamedCurves.nistP256)));
        // A wrong kind is caught only after the signature passes, and one day past ExpiresOn is
        // Expired because the last day counts.
        Assert.Equal(ResetTokenResult.WrongToken, Check("AKR1", good with { Kind = "other" }));
        Assert.Equal(ResetTokenResult.WrongMachine, Check("AKR1", good, machine: "AAAABBBBCCCCEEEE"));
        Assert.Equal(ResetTokenResult.Expired, Check("AKR1", good, days: 1));

        // Dashes are removed and case is ignored, so AAAA-BBBB-CCCC-DDDD matches aaaabbbbccccdddd.
        Assert.Equal(ResetTokenResult.Valid, ResetToken.Verify(ResetToken.FromFileText(TestKit.Signed("AKR1", good, OwnKey)),
            keys, "aaaabbbbccccdddd", today, out var payload));
        Assert.Equal("n1", payload!.Nonce);
        // The program's own keys do not trust a file signed by anyone else.
        Assert.Equal(ResetTokenResult.Tampered, ResetToken.Verify(ResetToken.FromFileText(TestKit.Signed("AKR1", good, OwnKey)),
            new LicenceService(TestKit.TempDir(), new HttpClient(), null, null).TrustedPublicKeys, "AAAABBBBCCCCDDDD", today, out _));
    }

    [Fact]
    public void MailSender_to_a_closed_port_gives_a_reason()
    {
        var error = MailSender.Send(new MailSender.Account("127.0.0.1", TestKit.ClosedPort(), false, "", "", "shop@example.com"),
            new MailSender.Message("owner@example.com", "s", "b", null), 5000);
        Assert.NotEqual("", error);
    }
}
