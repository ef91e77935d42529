/*
 * Describes an audited action on a named entity of a given type, identified by a Guid.
 */
using System;

namespace Brabefen.ContentAnalysis.Common.Entities
{
    public class AuditInfo
    {
        public string EntityType { get; set; }
        public string EntityName { get; set; }
        public string AuditAction { get; set; }
        public Guid AuditId { get; set; }
    }
}
