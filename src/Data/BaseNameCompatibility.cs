using MelveVo.Plugin.Misc.Passkeys.Domain;
using Nop.Data.Mapping;

namespace MelveVo.Plugin.Misc.Passkeys.Data
{
    /// <summary>
    /// Represents a plugin name compatibility implementation
    /// </summary>
    public class BaseNameCompatibility : INameCompatibility
    {
        /// <summary>
        /// Gets a collection of plugin table names
        /// </summary>
        public Dictionary<Type, string> TableNames => new()
        {
            { typeof(PasskeysCredentialRecord), nameof(PasskeysCredentialRecord) },
        };

        /// <summary>
        /// Gets a collection of column name for entities
        /// </summary>
        public Dictionary<(Type, string), string> ColumnName => new()
        {
        };
    }
}
