// Stand-in for WebAuthn.Net written from the plug-in's calls: ceremony state kept between the two calls, in protected cookies.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.Options;

namespace WebAuthn.Net.Storage
{
    /// <summary>State of a ceremony that has begun and not ended.</summary>
    public abstract class CeremonyParameters
    {
        public string RpId { get; set; }
        public string[] Origins { get; set; }
        public byte[] Challenge { get; set; }
        public byte[] UserHandle { get; set; }
        public UserVerificationRequirement? UserVerification { get; set; }
        public DateTimeOffset ExpiresAt { get; set; }
    }

    /// <summary>Keeps a ceremony's state between its two calls; RemoveAsync ends the ceremony.</summary>
    public interface ICeremonyStorage<TContext, TParameters> where TContext : class, IWebAuthnContext where TParameters : CeremonyParameters
    {
        Task<string> SaveAsync(TContext context, TParameters parameters, CancellationToken cancellationToken);
        Task<TParameters> FindAsync(TContext context, string ceremonyId, CancellationToken cancellationToken);
        Task RemoveAsync(TContext context, string ceremonyId, CancellationToken cancellationToken);
    }

    /// <summary>
    /// Keeps each ceremony's state as JSON protected by ASP.NET Core Data Protection, in the cookie "{CookieName}.{ceremony id}"
    /// (HttpOnly, SameSite=Lax) until the ceremony times out. RemoveAsync deletes the cookie and remembers the id for a day,
    /// so a ceremony is used once even if an old cookie comes again.
    /// </summary>
    public abstract class CookieCeremonyStorage<TContext, TParameters>(IDataProtectionProvider dataProtection, ITimeProvider time, Func<string> cookieName)
        : ICeremonyStorage<TContext, TParameters> where TContext : class, IWebAuthnContext where TParameters : CeremonyParameters
    {
        private static readonly ConcurrentDictionary<string, DateTimeOffset> Ended = new();

        private IDataProtector Protector(string id) => dataProtection.CreateProtector("WebAuthn.Net.Ceremony", typeof(TParameters).Name, id);

        public Task<string> SaveAsync(TContext context, TParameters parameters, CancellationToken cancellationToken)
        {
            ArgumentNullException.ThrowIfNull(parameters);
            string id = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));
            TimeSpan maxAge = parameters.ExpiresAt - time.GetPreciseUtcDateTime();
            context.HttpContext.Response.Cookies.Append($"{cookieName()}.{id}", Protector(id).Protect(JsonSerializer.Serialize(parameters)),
                Options(context, maxAge > TimeSpan.Zero ? maxAge : TimeSpan.Zero));
            return Task.FromResult(id);
        }

        public Task<TParameters> FindAsync(TContext context, string id, CancellationToken cancellationToken)
        {
            TParameters found = null;
            if (!string.IsNullOrEmpty(id) && !Ended.ContainsKey(id) && context.HttpContext.Request.Cookies.TryGetValue($"{cookieName()}.{id}", out string value))
            {
                try { found = JsonSerializer.Deserialize<TParameters>(Protector(id).Unprotect(value)); }
                catch (Exception e) when (e is CryptographicException or JsonException) { }
            }
            return Task.FromResult(found?.ExpiresAt > time.GetPreciseUtcDateTime() ? found : null);
        }

        public Task RemoveAsync(TContext context, string id, CancellationToken cancellationToken)
        {
            if (string.IsNullOrEmpty(id))
                return Task.CompletedTask;
            DateTimeOffset now = time.GetPreciseUtcDateTime();
            foreach (var old in Ended.Where(x => x.Value < now))
                Ended.TryRemove(old.Key, out _);
            Ended[id] = now.AddDays(1);
            context.HttpContext.Response.Cookies.Delete($"{cookieName()}.{id}", Options(context, null));
            return Task.CompletedTask;
        }

        private static CookieOptions Options(TContext context, TimeSpan? maxAge) => new()
        {
            HttpOnly = true, IsEssential = true, Path = "/", SameSite = SameSiteMode.Lax, Secure = context.HttpContext.Request.IsHttps, MaxAge = maxAge
        };
    }
}

namespace WebAuthn.Net.Storage.RegistrationCeremony
{
    public class RegistrationCeremonyParameters : Storage.CeremonyParameters
    {
        public string RpName { get; set; }
        public string UserName { get; set; }
        public string UserDisplayName { get; set; }
        public CoseAlgorithm[] PubKeyCredAlgs { get; set; }
        public AttestationConveyancePreference? Attestation { get; set; }
    }

    public interface IRegistrationCeremonyStorage<TContext> : Storage.ICeremonyStorage<TContext, RegistrationCeremonyParameters> where TContext : class, IWebAuthnContext;
}

namespace WebAuthn.Net.Storage.RegistrationCeremony.Implementation
{
    public class DefaultCookieRegistrationCeremonyStorageOptions
    {
        /// <summary>Cookie name prefix; ".{ceremony id}" follows it.</summary>
        public string CookieName { get; set; } = "webauthn.rc";
    }

    public class DefaultCookieRegistrationCeremonyStorage<TContext>(IDataProtectionProvider dataProtection, ITimeProvider time,
        IOptions<DefaultCookieRegistrationCeremonyStorageOptions> options)
        : Storage.CookieCeremonyStorage<TContext, RegistrationCeremonyParameters>(dataProtection, time, () => options.Value.CookieName),
        IRegistrationCeremonyStorage<TContext> where TContext : class, IWebAuthnContext;
}

namespace WebAuthn.Net.Storage.AuthenticationCeremony
{
    public class AuthenticationCeremonyParameters : Storage.CeremonyParameters
    {
        public byte[][] AllowCredentialIds { get; set; }
    }

    public interface IAuthenticationCeremonyStorage<TContext> : Storage.ICeremonyStorage<TContext, AuthenticationCeremonyParameters> where TContext : class, IWebAuthnContext;
}

namespace WebAuthn.Net.Storage.AuthenticationCeremony.Implementation
{
    public class DefaultCookieAuthenticationCeremonyStorageOptions
    {
        /// <summary>Cookie name prefix; ".{ceremony id}" follows it.</summary>
        public string CookieName { get; set; } = "webauthn.ac";
    }

    public class DefaultCookieAuthenticationCeremonyStorage<TContext>(IDataProtectionProvider dataProtection, ITimeProvider time,
        IOptions<DefaultCookieAuthenticationCeremonyStorageOptions> options)
        : Storage.CookieCeremonyStorage<TContext, AuthenticationCeremonyParameters>(dataProtection, time, () => options.Value.CookieName),
        IAuthenticationCeremonyStorage<TContext> where TContext : class, IWebAuthnContext;
}
