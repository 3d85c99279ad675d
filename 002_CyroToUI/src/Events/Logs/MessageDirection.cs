using System.ComponentModel.DataAnnotations;

namespace CyroTo.UI.Events.Logs
{
    /// <summary>
    /// Humanize reads these descriptions as Rx and Tx. Enum.GetName ignores them and gives Recv and
    /// Send.
    /// </summary>
    public enum MessageDirection
    {
        [Display(Description = "Rx")]
        Recv,
        [Display(Description = "Tx")]
        Send
    }
}
