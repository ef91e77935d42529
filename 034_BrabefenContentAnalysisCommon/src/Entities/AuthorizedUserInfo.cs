/*
 * User record with an integer ID; UserType and Role are 16-bit numeric codes rather than enums.
 */
using System;

namespace Brabefen.ContentAnalysis.Common.Entities
{
    public class AuthorizedUserInfo
    {
        public Int32 ID { get; set; }
        public string Username { get; set; }
        public Int16 UserType { get; set; }
        public Int16 Role { get; set; }
        public string Email { get; set; }
        public string DisplayName { get; set; }
    }

}
