/*
 * Records one change to a profile: which profile, who made the change, what kind of change it was
 * and when, keyed by ProfileHistoryId.
 */
using Brabefen.ContentAnalysis.Common.Entities;
using System;
using System.ComponentModel.DataAnnotations;

namespace Brabefen.ContentAnalysis.Common.ViewModels
{
    public class ProfileHistoryDto
    {
        [System.ComponentModel.DataAnnotations.Key]
        public int ProfileHistoryId { get; set; }

        public int ProfileId { get; set; }
        /// <summary>
        /// MaxLength limits the Profile text to 100 characters.
        /// </summary>
        [MaxLength(100)]
        public string Profile { get; set; }

        public string UserName { get; set; }

        public string ModificationType { get; set; }

        public DateTime? ModificationDate { get; set; }
    }
}
