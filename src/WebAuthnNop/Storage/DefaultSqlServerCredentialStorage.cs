using System.Text.Json;
using MelveVo.Plugin.Misc.Passkeys.Domain;
using MelveVo.Plugin.Misc.Passkeys.Services;
using MelveVo.Plugin.Misc.Passkeys.WebAuthnNop.Models;
using MelveVo.Plugin.Misc.Passkeys.WebAuthnNop.Services.Static;
using MelveVo.Plugin.Misc.Passkeys.WebAuthnNop.Storage.Models;
using Nop.Core;
using Nop.Data;
using WebAuthn.Net.Models.Protocol;
using WebAuthn.Net.Models.Protocol.Enums;
using WebAuthn.Net.Services.Providers;
using WebAuthn.Net.Services.Serialization.Cose.Models.Enums;
using WebAuthn.Net.Services.Serialization.Cose.Models.Enums.EC2;
using WebAuthn.Net.Services.Serialization.Cose.Models.Enums.OKP;
using WebAuthn.Net.Storage.Credential;
using WebAuthn.Net.Storage.Credential.Models;

namespace MelveVo.Plugin.Misc.Passkeys.WebAuthnNop.Storage;

/// <summary>
/// Provides a default implementation of <see cref="ICredentialStorage{TContext}" /> that uses Nop database for
/// storage and retrieval of user credentials.
/// </summary>
/// <typeparam name="TContext">
/// Specifies the type of the execution context associated with the current ASP.NET request
/// </typeparam>
public class DefaultSqlServerCredentialStorage<TContext> : ICredentialStorage<TContext>
   where TContext : DefaultSqlServerContext
{
   /// <summary>
   /// Initializes class.
   /// </summary>
   /// <param name="timeProvider">WebAuthn time provider</param>
   /// <param name="passkeysCredentialRecordRepository">The passkeys credential repository</param>
   /// <param name="passkeysCredentialService">The passkeys credential service</param>
   /// <param name="workContext">Work context</param>
   /// <param name="storeContext">Store context</param>
   public DefaultSqlServerCredentialStorage(ITimeProvider timeProvider,
      IRepository<PasskeysCredentialRecord> passkeysCredentialRecordRepository,
      IPasskeysCredentialService passkeysCredentialService, 
      IWorkContext workContext,
      IStoreContext storeContext)
   {
      ArgumentNullException.ThrowIfNull(timeProvider);

      TimeProvider = timeProvider;
      PasskeysCredentialRecordRepository = passkeysCredentialRecordRepository;
      PasskeysCredentialService = passkeysCredentialService;
      WorkContext = workContext;
      StoreContext = storeContext;
   }

   private ITimeProvider TimeProvider { get; }

   /// <summary>
   /// Passkeys credential repository
   /// </summary>
   private IRepository<PasskeysCredentialRecord> PasskeysCredentialRecordRepository { get; }

   /// <summary>
   /// The passkeys credential service
   /// </summary>
   private IPasskeysCredentialService PasskeysCredentialService { get; }

   /// <summary>
   /// Work context
   /// </summary>
   private IWorkContext WorkContext { get; }

   /// <summary>
   /// Store context
   /// </summary>
   private IStoreContext StoreContext { get; }

   /// <summary>
   /// Attempts to convert byte array into integer.
   /// </summary>
   /// <param name="customerIdData">The data to convert</param>
   /// <param name="customerId">Converted integer</param>
   /// <returns>True when data is converted, false otherwise</returns>
   private static bool TryGetCustomerIdFromUserHandle(byte[] customerIdData, out int customerId)
   {
      customerId = 0;

      if (customerIdData == null || customerIdData.Length != sizeof(int))
      {
         return false;
      }

      customerId = BitConverter.ToInt32(customerIdData, 0);
      return true;
   }

   /// <summary>
   /// Converts user credential record to Nop passkeys credential record.
   /// </summary>
   /// <param name="id">Record id</param>
   /// <param name="credential">The credential to convert</param>
   /// <param name="guidId">The public id</param>
   /// <param name="createdAt">The date time when the credential was created</param>
   /// <param name="updatedAt">The date time when the credential was updated</param>
   /// <returns>Nop passkeys credential record</returns>
   private async Task<PasskeysCredentialRecord> ToPasskeysCredentialRecordAsync(int id, UserCredentialRecord credential, Guid guidId,
      DateTimeOffset createdAt, DateTimeOffset updatedAt)
   {
      ArgumentNullException.ThrowIfNull(credential);

      int[] transports = credential.CredentialRecord.Transports
         .Select(x => (int)x)
         .ToArray();

      var transportsJson = JsonSerializer.Serialize(transports);

      var createdAtUnixTime = createdAt.ToUnixTimeSeconds();
      var updatedAtUnixTime = updatedAt.ToUnixTimeSeconds();

      var customerId = BitConverter.ToInt32(credential.UserHandle, 0);

      return new PasskeysCredentialRecord()
      {
         Id = id,
         StoreId = (await StoreContext.GetCurrentStoreAsync()).Id,
         CustomerId = customerId,
         GuidId = guidId,
         RpId = credential.RpId,
         CredentialId = credential.CredentialRecord.Id,
         Type = (int)credential.CredentialRecord.Type,
         Kty = (int)credential.CredentialRecord.PublicKey.Kty,
         Alg = (int)credential.CredentialRecord.PublicKey.Alg,
         Ec2Crv = credential.CredentialRecord.PublicKey.Ec2?.Crv is not null
            ? (int)credential.CredentialRecord.PublicKey.Ec2.Crv
            : null,
         Ec2X = credential.CredentialRecord.PublicKey.Ec2?.X,
         Ec2Y = credential.CredentialRecord.PublicKey.Ec2?.Y,
         RsaModulusN = credential.CredentialRecord.PublicKey.Rsa?.ModulusN,
         RsaExponentE = credential.CredentialRecord.PublicKey.Rsa?.ExponentE,
         OkpCrv = credential.CredentialRecord.PublicKey.Okp?.Crv is not null
            ? (int)credential.CredentialRecord.PublicKey.Okp.Crv
            : null,
         OkpX = credential.CredentialRecord.PublicKey.Okp?.X,
         SignCount = credential.CredentialRecord.SignCount,
         Transports = transportsJson,
         UvInitialized = credential.CredentialRecord.UvInitialized,
         BackupEligible = credential.CredentialRecord.BackupEligible,
         BackupState = credential.CredentialRecord.BackupState,
         AttestationObject = credential.CredentialRecord.AttestationObject,
         AttestationClientDataJson = credential.CredentialRecord.AttestationClientDataJSON,
         CreatedAtUnixTime = createdAtUnixTime,
         UpdatedAtUnixTime = updatedAtUnixTime,
         CreatedOnUtc = DateTime.UtcNow
      };
   }

   /// <summary>
   /// Converts Nop passkeys credential record to credential record.
   /// </summary>
   /// <param name="passkey">Nop passkeys credential record</param>
   /// <param name="credential">The created credential</param>
   /// <returns><see langword="true" /> if the credential was created; otherwise <see langword="false" /></returns>
   private bool TryToCredentialRecord(PasskeysCredentialRecord passkey,
      out UserCredentialRecord? credential)
   {
      credential = null;

      var type = (PublicKeyCredentialType)passkey.Type;
      if (!Enum.IsDefined(type))
      {
         return false;
      }

      var kty = (CoseKeyType)passkey.Kty;
      if (!Enum.IsDefined(kty))
      {
         return false;
      }

      var alg = (CoseAlgorithm)passkey.Alg;
      if (!Enum.IsDefined(alg))
      {
         return false;
      }

      CredentialPublicKeyRsaParametersRecord? rsaRecord = null;
      CredentialPublicKeyEc2ParametersRecord? ec2Record = null;
      CredentialPublicKeyOkpParametersRecord? okpRecord = null;

      switch (kty)
      {
         case CoseKeyType.EC2:
         {
            if (passkey.Ec2Crv is null)
            {
               return false;
            }

            var crv = (CoseEc2EllipticCurve)passkey.Ec2Crv;

            if (!Enum.IsDefined(crv) || passkey.Ec2X is null || passkey.Ec2Y is null)
            {
               return false;
            }

            ec2Record = new CredentialPublicKeyEc2ParametersRecord(crv, passkey.Ec2X, passkey.Ec2Y);
            break;
         }
         case CoseKeyType.RSA:
         {
            if (passkey.RsaModulusN is null || passkey.RsaExponentE is null)
            {
               return false;
            }

            rsaRecord = new CredentialPublicKeyRsaParametersRecord(passkey.RsaModulusN,
                passkey.RsaExponentE);
            break;
         }
         case CoseKeyType.OKP:
         {
            if (passkey.OkpCrv is null)
            {
               return false;
            }

            var crv = (CoseOkpEllipticCurve)passkey.OkpCrv;

            if (!Enum.IsDefined(crv) || passkey.OkpX is null )
            {
               return false;
            }

            okpRecord = new CredentialPublicKeyOkpParametersRecord(crv, passkey.OkpX);
            break;
         }
         default:
         {
            return false;
         }
      }

      var publicKey = new CredentialPublicKeyRecord(kty, alg, rsaRecord, ec2Record, okpRecord);

      var transports = Array.Empty<AuthenticatorTransport>();

      if (!string.IsNullOrEmpty(passkey.Transports))
      {
         int[]? publicKeyCredentialTransports =
            JsonSerializer.Deserialize<int[]>(passkey.Transports);

         if (publicKeyCredentialTransports is { Length: > 0 })
         {
            AuthenticatorTransport[] callbackTransports = publicKeyCredentialTransports
               .Select(x => (AuthenticatorTransport)x)
               .ToArray();

            foreach (AuthenticatorTransport transport in callbackTransports)
            {
               if (!Enum.IsDefined(transport))
               {
                  return false;
               }
            }

            transports = callbackTransports;
         }
      }

      if (passkey.SignCount > uint.MaxValue || passkey.SignCount < uint.MinValue)
      {
         return false;
      }

      var signCount = (uint)passkey.SignCount;

      var credentialRecord = new CredentialRecord(type, passkey.CredentialId, publicKey, signCount, transports,
         passkey.UvInitialized, passkey.BackupEligible, passkey.BackupState,
         passkey.AttestationObject, passkey.AttestationClientDataJson);

      var userHandle = BitConverter.GetBytes(passkey.CustomerId);

      credential = new UserCredentialRecord(userHandle, passkey.RpId, null, credentialRecord);

      return true;
   }

   /// <summary>
   /// Finds all credentials that are available for a user to solicit authentication using that credential.
   /// </summary>
   /// <param name="context">The execution context associated with the current ASP.NET request</param>
   /// <param name="rpId">The WebAuthn Relying Party resource ID</param>
   /// <param name="userHandle">The user handle that's passed in the assertion response from the authenticator</param>
   /// <param name="cancellationToken">A cancellation token that can be used by other objects or threads to receive notice of cancellation</param>
   /// <returns>Credentials that are available for a user to solicit authentication using that credential</returns>
   /// <exception cref="InvalidOperationException">A stored credential could not be converted to a descriptor</exception>
   public virtual async Task<PublicKeyCredentialDescriptor[]> FindDescriptorsAsync(TContext context, string rpId,
            byte[] userHandle, CancellationToken cancellationToken)
   {
      ArgumentNullException.ThrowIfNull(context);
      cancellationToken.ThrowIfCancellationRequested();

      if (!TryGetCustomerIdFromUserHandle(userHandle, out int customerId))
      {
         return [];
      }

      var store = await StoreContext.GetCurrentStoreAsync();

      List<NopPublicKeyCredentialDescriptor>? storedDescriptors = await PasskeysCredentialRecordRepository.Table
            .Where(x => x.CustomerId == customerId && x.RpId == rpId && x.StoreId == store.Id)
            .Select(x => new NopPublicKeyCredentialDescriptor(x.Type, x.CredentialId, x.Transports, x.CreatedAtUnixTime))
            .ToListAsync();

      if (storedDescriptors is null)
      {
         return [];
      }

      NopPublicKeyCredentialDescriptor[] orderedDescriptors = storedDescriptors
         .OrderByDescending(x => x.CreatedAtUnixTime)
         .ToArray();

      var existing = new PublicKeyCredentialDescriptor[orderedDescriptors.Length];

      for (var i = 0; i < orderedDescriptors.Length; i++)
      {
         if (!orderedDescriptors[i].TryToPublicKeyCredentialDescriptor(out PublicKeyCredentialDescriptor descriptor))
         {
            throw new InvalidOperationException("Failed to create a public key credential descriptor");
         }

         existing[i] = descriptor;
      }

      return existing;
   }

   /// <summary>
   /// Finds the credential associated with the provided rpId and credentialId.
   /// </summary>
   /// <param name="context">The execution context associated with the current ASP.NET request</param>
   /// <param name="rpId">The WebAuthn Relying Party resource ID</param>
   /// <param name="userHandle">The user handle that's passed in the assertion response from the authenticator</param>
   /// <param name="credentialId">The credential identifier to find credential data for</param>
   /// <param name="cancellationToken">A cancellation token that can be used by other objects or threads to receive notice of cancellation</param>
   public virtual async Task<UserCredentialRecord?> FindExistingCredentialForAuthenticationAsync(TContext context,
      string rpId, byte[] userHandle, byte[] credentialId, CancellationToken cancellationToken)
   {
      ArgumentNullException.ThrowIfNull(context);
      cancellationToken.ThrowIfCancellationRequested();


      if (!TryGetCustomerIdFromUserHandle(userHandle, out int customerId))
      {
         return null;
      }

      var store = await StoreContext.GetCurrentStoreAsync();

      PasskeysCredentialRecord? passkey = await PasskeysCredentialRecordRepository.Table
         .FirstOrDefaultAsync(x => x.CustomerId == customerId && x.CredentialId == credentialId && x.StoreId == store.Id && x.RpId == rpId);

      if (passkey is null)
      {
         return null;
      }

      if (!TryToCredentialRecord(passkey, out UserCredentialRecord? record))
      {
         throw new InvalidOperationException("Failed to convert Nop customer alert");
      }

      return record;
   }

   /// <summary>
   /// Saves the provided credential if the received credential is not already saved.
   /// </summary>
   /// <param name="context">The execution context associated with the current ASP.NET request</param>
   /// <param name="credential">The credential data to save</param>
   /// <param name="cancellationToken">A cancellation token that can be used by other objects or threads to receive notice of cancellation</param>
   public virtual async Task<bool> SaveIfNotRegisteredForOtherUserAsync(TContext context,
      UserCredentialRecord credential, CancellationToken cancellationToken)
   {
      ArgumentNullException.ThrowIfNull(context);
      ArgumentNullException.ThrowIfNull(credential);
      cancellationToken.ThrowIfCancellationRequested();

      var store = await StoreContext.GetCurrentStoreAsync();

      var count = await PasskeysCredentialRecordRepository.Table
         .CountAsync(x => x.CredentialId == credential.CredentialRecord.Id && x.RpId == credential.RpId && x.StoreId == store.Id);

      if (count > 0)
         return false;

      var id = GuidGenerator.Generate();

      DateTimeOffset createdAt = TimeProvider.GetPreciseUtcDateTime();

      PasskeysCredentialRecord newPasskey = await ToPasskeysCredentialRecordAsync(0, credential, id, createdAt, createdAt);

      await PasskeysCredentialService.InsertPasskeysCredentialRecordAsync(newPasskey);

      return true;
   }

   /// <summary>
   /// Updates already existing registered credential.
   /// </summary>
   /// <param name="context">The execution context associated with the current ASP.NET request</param>
   /// <param name="credential">The credential data to save</param>
   /// <param name="cancellationToken">A cancellation token that can be used by other objects or threads to receive notice of cancellation</param>
   public virtual async Task<bool> UpdateCredentialAsync(TContext context, UserCredentialRecord credential,
      CancellationToken cancellationToken)
   {
      ArgumentNullException.ThrowIfNull(context);
      ArgumentNullException.ThrowIfNull(credential);
      cancellationToken.ThrowIfCancellationRequested();

      if (!TryGetCustomerIdFromUserHandle(credential.UserHandle, out int customerId))
      {
         return false;
      }

      var store = await StoreContext.GetCurrentStoreAsync();

      PasskeysCredentialRecord? passkey = await PasskeysCredentialRecordRepository.Table
         .FirstOrDefaultAsync(x => x.CustomerId == customerId && x.CredentialId == credential.CredentialRecord.Id && x.RpId == credential.RpId && x.StoreId == store.Id);

      if (passkey is null)
      {
         return false;
      }

      DateTimeOffset updatedAt = TimeProvider.GetPreciseUtcDateTime();

      PasskeysCredentialRecord newPasskey = await ToPasskeysCredentialRecordAsync(passkey.Id, credential, passkey.GuidId,
         passkey.CreatedOnUtc, updatedAt);

      newPasskey.CreatedAtUnixTime = passkey.CreatedAtUnixTime;
      newPasskey.CreatedOnUtc = passkey.CreatedOnUtc;

      await PasskeysCredentialService.UpdatePasskeysCredentialRecordAsync(newPasskey);

      return true;
   }
}
