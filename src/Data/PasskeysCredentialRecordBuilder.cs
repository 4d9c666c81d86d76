using FluentMigrator.Builders.Create.Table;
using MelveVo.Plugin.Misc.Passkeys.Domain;
using Nop.Data.Mapping.Builders;

namespace MelveVo.Plugin.Misc.Passkeys.Data;

public class PasskeysCredentialRecordBuilder : NopEntityBuilder<PasskeysCredentialRecord>
{
    #region Methods

    public override void MapEntity(CreateTableExpressionBuilder table)
    {
        table
            .WithColumn(nameof(PasskeysCredentialRecord.Id))
            .AsInt32()
            .NotNullable()
            .WithColumn(nameof(PasskeysCredentialRecord.UserId))
            .AsInt32()
            .NotNullable()
            .WithColumn(nameof(PasskeysCredentialRecord.UserHandle))
            .AsGuid()
            .NotNullable()
            .WithColumn(nameof(PasskeysCredentialRecord.CredentialId))
            .AsString(256)
            .NotNullable()
            .WithColumn(nameof(PasskeysCredentialRecord.PublicKey))
            .AsBinary(1024)
            .NotNullable()
            .WithColumn(nameof(PasskeysCredentialRecord.SignatureCounter))
            .AsInt32()
            .Nullable()
            .WithColumn(nameof(PasskeysCredentialRecord.AttestationFormatId))
            .AsBinary(256)
            .Nullable()
            .WithColumn(nameof(PasskeysCredentialRecord.AttestationData))
            .AsBinary(256)
            .Nullable()
            .WithColumn(nameof(PasskeysCredentialRecord.AttestationObject))
            .AsBinary(1024)
            .Nullable()
            .WithColumn(nameof(PasskeysCredentialRecord.AttestationClientDataHash))
            .AsBinary(32)
            .Nullable()
            .WithColumn(nameof(PasskeysCredentialRecord.AuthenticatorHints))
            .AsInt32()
            .Nullable()
            .WithColumn(nameof(PasskeysCredentialRecord.Transports))
            .AsBinary(32)
            .Nullable()
            .WithColumn(nameof(PasskeysCredentialRecord.DisplayName))
            .AsString(int.MaxValue)
            .NotNullable()
            .WithColumn(nameof(PasskeysCredentialRecord.DevicePublicKey))
            .AsBinary(int.MaxValue)
            .Nullable()
            .WithColumn("Extensions")
            .AsBinary(int.MaxValue)
            .Nullable();
    }

    #endregion
}
