/*
 * Plain data holder for one named setting: key, value and remarks, all strings.
 */
namespace Brabefen.Cloud.Scm.Common.Entities
{
    public class SettingInfo
    {    
        public int SettingId { get; set; }

        public string KeyName { get; set; }

        public string KeyValue { get; set; }

        public string Remarks { get; set; }
    }
}
