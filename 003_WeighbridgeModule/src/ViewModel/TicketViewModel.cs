namespace WeighbridgeModule.ViewModel
{
    static class TicketViewModel
    {
        /// <summary>
        /// The volume as text, for example "12.5 m3".
        /// </summary>
        public static string GetVolumeText(decimal amount, string unit, bool withUnit)
        {
            var text = amount.ToString("0.0##");
            return withUnit ? $"{text} {unit}" : text;
        }
    }
}
