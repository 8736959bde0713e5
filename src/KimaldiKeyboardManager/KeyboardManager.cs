/*
 * Turns the key events of one Kimaldi device into codes: StartKeysListen subscribes to the
 * device's key event, and each finished code goes with the device id to OnResultKeyboard
 * subscribers. No key arrives until StartKeysListen is called, and calling it twice doubles every
 * key.
 */
using DeviceConnections;

namespace KimaldiKeyboardManager
{
    public delegate void OnResultKeyboardEventHandler(string idDevice, string code);

    /// <summary>
    /// Builds the code typed on a Kimaldi keyboard: digits add, * clears, # sends
    /// </summary>
    public class KeyboardManager
    {
        public enum AutenticationType { UserCode, UserPhotoCard }

        public event OnResultKeyboardEventHandler OnResultKeyboard;

        private DeviceConnection _device;
        private string _code = "";

        public KeyboardManager(DeviceConnection device, AutenticationType autenticationType)
        {
            _device = device;
        }

        public void StartKeysListen()
        {
            _device.OnKimaldiKey += new KimaldiOnKeyEventHandler(_device_OnKimaldiKey);
        }

        private void _device_OnKimaldiKey(object sender, DeviceEventReceived e)
        {
            if (e.Number == "*")
            {
                _code = "";
            }
            else if (e.Number == "#")
            {
                // The buffer is cleared before the event is raised, so it is empty even if a
                // subscriber throws; # with nothing typed sends an empty code.
                string code = _code;
                _code = "";
                OnResultKeyboard?.Invoke(e.IdDevice, code);
            }
            else
            {
                _code += e.Number;
            }
        }
    }
}
