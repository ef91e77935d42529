/*
 * A user identified by a Guid, with a list of role Guids.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace Brabefen.ContentAnalysis.Common.Entities
{
    public class UserInfo
    {
        public Guid ID { get; set; }

        /// <summary>
        /// Data annotation validation rejects a null, empty or whitespace value and any length over
        /// 50; the limit for Tenant below is 200.
        /// </summary>
        [Required]
        [MaxLength(50)]
        public string Username { get; set; }

        [Required]
        [MaxLength(200)]
        public string Tenant { get; set; }

        public List<Guid> Roles { get; set; }
    }
}
