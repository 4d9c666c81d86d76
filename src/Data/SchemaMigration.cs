/*
 * Installation migration that builds the credential table from the entity's mapping and indexes
 * CredentialId. Up and Down both first drop the legacy FNS_Passkeys_Passkey table when it is
 * found. Down then drops the current table only if it exists.
 */
using FluentMigrator;
using FluentMigrator.Builders.Create.Table;
using MelveVo.Plugin.Misc.Passkeys.Domain;
using Nop.Core;
using Nop.Data.Extensions;
using Nop.Data.Mapping;
using Nop.Data.Migrations;

namespace MelveVo.Plugin.Misc.Passkeys.Data;

[NopMigration("2025/10/07 11:23:43:0452131", "MelveVo.Passkeys base schema", MigrationProcessType.Installation)]
public class SchemaMigration : Migration
{
    #region Ctor

    public SchemaMigration() { }

    #endregion

    #region Methods

    public override void Up()
    {
        RemoveOldTableIfExists();
        
        // Columns come from the entity's mapping through RetrieveTableExpressions, so changes to
        // MapEntity change this table.
        CreateTableFor<PasskeysCredentialRecord>();

        // The index is not unique, so the database does not reject duplicate credential ids.
        Create.Index("IX_Passkeys_Credential_CredentialId")
            .OnTable(nameof(PasskeysCredentialRecord))
            .OnColumn(nameof(PasskeysCredentialRecord.CredentialId))
            .Ascending()
            .WithOptions()
            .NonClustered();
    }

    public override void Down()
    {
        RemoveOldTableIfExists();

        // Resolving the name the same way as CreateTableFor makes Down target the table Up
        // created.
        var tableName = NameCompatibilityManager.GetTableName(typeof(PasskeysCredentialRecord));
        if (Schema.Table(tableName).Exists())
            Delete.Table(tableName);
    }

    #endregion
    
    #region Private methods

    private void CreateTableFor<T>() where T : BaseEntity
    {
        (Create.Table(NameCompatibilityManager.GetTableName(typeof(T))) as CreateTableExpressionBuilder)
            .RetrieveTableExpressions(typeof(T));
    }
    
    private void RemoveOldTableIfExists()
    {
        // The legacy table is detected through its Id column instead of by the table alone.
        if (Schema.Table("FNS_Passkeys_Passkey").Column("Id").Exists())
        {
            Delete.Table("FNS_Passkeys_Passkey");
        }
    }

    #endregion
}
