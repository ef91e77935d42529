namespace Brabefen.ContentAnalysis.Common.ViewModels
{
    /// <summary>
    /// Application setting
    /// </summary>
    public class SettingDto
    {
        [System.ComponentModel.DataAnnotations.Key]
        public int SettingId { get; set; }
        public string KeyName { get; set; }
        public string KeyValue { get; set; }
        public string Remarks { get; set; }
    }
}
