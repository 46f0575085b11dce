namespace BatchLayoutGeneratorPro.Views.Controls
{
    /// <summary>
    /// Product identity and endpoints handed to <see cref="LicensePanelControl.Options"/>.
    /// A null field is shown as an empty string by the panel.
    /// </summary>
    public sealed class LicensePanelOptions
    {
        public string ProductName { get; set; }
        public string ProductCode { get; set; }
        public string ApiBaseUrl { get; set; }
        public string RenewUrl { get; set; }
        public string KeyPlaceholder { get; set; }
    }
}
