using System;
using System.Collections.Generic;

namespace Brarovo.Card.Domain.BO.DB
{
    /// <summary>
    /// The single row that describes the database: its instance and the imported revision.
    /// </summary>
    public class DBVersion : BaseEntity
    {
        public DBVersion()
        {
            ExecutedScripts = new List<string>();
        }

        public long? ImportedRevision { get; set; }

        public long? ImportedPart { get; set; }

        public Guid? InstanceId { get; set; }

        public string InstanceName { get; set; }

        public IList<string> ExecutedScripts { get; set; }
    }
}
