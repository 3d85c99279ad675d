/*
 * Implements IUsbipManager by logging each call and passing it to its own UsbipCoordinator, which
 * holds the attach processes for this instance.
 */
using System;
using System.Linq;
using CyroTo.Abstractions;
using CyroTo.Models.APIResult;
using CyroTo.Usbip.Abstractions;
using CyroTo.Usbip.Internal;

namespace CyroTo.Usbip.Utils
{
    public class UsbipManager : IUsbipManager
    {
        private const string LOG_GROUP = "UsbipManager";
        private readonly ISimpleLogger logger;
        private readonly IDeviceManager deviceManager;
        private UsbipCoordinator usbipCoordinator;

        public UsbipManager(ISimpleLogger logger, IDeviceManager deviceManager)
        {
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
            this.deviceManager = deviceManager ?? throw new ArgumentNullException(nameof(deviceManager));
            usbipCoordinator = new UsbipCoordinator(logger);
        }

        /// <summary>
        /// Returns a one-item array holding the requested bus id when the remote's list output
        /// contains it, otherwise an empty array; it never returns the remote's other devices.
        /// </summary>
        public string[] List(string remote, string busId)
        {
            this.logger.Verbose($"list usbip device from <{remote}>.", LOG_GROUP);

            if (usbipCoordinator.Has(remote, busId))
            {
                return new[] { busId };
            }

            return Array.Empty<string>();
        }

        public bool AttachDevice(string remote, string busId)
        {
            this.logger.Verbose($"attach usbip device <{busId}> from <{remote}>.", LOG_GROUP);
            // True means the attach process was still running after three seconds.
            return usbipCoordinator.AttachDevice(remote, busId);
        }

        public bool DetachDevice(string busId)
        {
            this.logger.Verbose($"detach usbip device <{busId}>.", LOG_GROUP);
            // Returns true whether or not the bus id had an attach process.
            return usbipCoordinator.DetachDevice(busId);
        }
    }
}
