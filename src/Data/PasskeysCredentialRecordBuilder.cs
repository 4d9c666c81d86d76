/*
 * Describes the database table for PasskeysCredentialRecord: an auto-incrementing int primary key,
 * a required relying-party id of up to 256 characters, a required credential id of up to 1024
 * bytes, a required 64-bit sign count, and optional attestation object and transport columns.
 */
using FluentMigrator.Builders.Create.Table;
using MelveVo.Plugin.Misc.Passkeys.Domain;
using Nop.Data.Mapping.Builders;

namespace MelveVo.Plugin.Misc.Passkeys.Data;

public class PasskeysCredentialRecordBuilder : NopEntityBuilder<PasskeysCredentialRecord>
{
    #region Methods

    public override void MapEntity(CreateTableExpressionBuilder table)
    {
        // Passing int.MaxValue as the length asks the database provider for its largest, unbounded
        // binary or string type for the two nullable columns.
        table
            .WithColumn(nameof(PasskeysCredentialRecord.Id))
            .AsInt32()
            .NotNullable()
            .PrimaryKey()
            .Identity()
            .WithColumn(nameof(PasskeysCredentialRecord.RpId))
            .AsString(256)
            .NotNullable()
            .WithColumn(nameof(PasskeysCredentialRecord.CredentialId))
            .AsBinary(1024)
            .NotNullable()
            .WithColumn(nameof(PasskeysCredentialRecord.SignCount))
            .AsInt64()
            .NotNullable()
            .WithColumn(nameof(PasskeysCredentialRecord.AttestationObject))
            .AsBinary(int.MaxValue)
            .Nullable()
            .WithColumn(nameof(PasskeysCredentialRecord.Transports))
            .AsString(int.MaxValue)
            .Nullable();
    }

    #endregion
}
