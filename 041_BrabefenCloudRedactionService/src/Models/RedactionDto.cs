/*
 * Plain data holder with FileId marked as key by the Key attribute, a string list, a colour, an
 * optional character and two boolean flags.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace Brabefen.Cloud.RedactionService.Models
{
    public class RedactionDto
    {
        [Key]
        public int FileId { get; set; }
        public IList<string> Wishlist { get; set; }
        public string Color { get; set; }
        public char? Character { get; set; }
        public bool CanCleanAuthorship { get; set; }
        public bool CanRedactChildFiles { get; set; }
    }
}
