/*
 * Exposes the native libbcm2835 GPIO functions as static methods, each a direct P/Invoke call with
 * no managed state. Init opens the library and Close releases it, and the pin calls belong between
 * those two. SetDirection also clears the pull resistor when a pin becomes an input.
 */
using System.Runtime.InteropServices;

namespace RPiGPIODriver
{
    public class GPIOInterface
    {
        #region PInvokeDestinationMethods

        /// <summary>
        /// The shared object is loaded by name on the first call, so it must be on the library
        /// search path or that call throws DllNotFoundException.
        /// </summary>
        [DllImport("libbcm2835.so", EntryPoint="bcm2835_init")]
        private static extern bool bcm2835_init();

        [DllImport("libbcm2835.so", EntryPoint="bcm2835_close")]
        private static extern bool bcm2835_close();

        [DllImport("libbcm2835.so", EntryPoint="bcm2835_gpio_fsel")]
        private static extern void bcm2835_gpio_fsel(uint pin, bool mode_out);

        [DllImport("libbcm2835.so", EntryPoint="bcm2835_gpio_write")]
        private static extern void bcm2835_gpio_write(uint pin, bool value);

        [DllImport("libbcm2835.so", EntryPoint="bcm2835_gpio_lev")]
        private static extern bool bcm2835_gpio_lev(uint pin);

        [DllImport("libbcm2835.so", EntryPoint="bcm2835_gpio_set_pud")]
        private static extern void bcm2835_gpio_set_pud(uint pin, uint pud);
        #endregion PInvokeDestinationMethods

        #region Methods

        public static bool Init()
        {
            return bcm2835_init();
        }

        public static bool Close()
        {
            return bcm2835_close();
        }

        /// <summary>
        /// Making a pin an input also turns its pull resistor OFF, so any pull-up or pull-down must
        /// be set with SetResistor after this call, not before it.
        /// </summary>
        public static void SetDirection(uint pin, bool isOutput)
        {
            bcm2835_gpio_fsel(pin, isOutput);
            if (!isOutput)
                SetResistor(pin, GPIOResistor.OFF);
        }

        public static void Write(uint pin, bool value)
        {
            bcm2835_gpio_write(pin, value);
        }

        public static bool Read(uint pin)
        {
            return bcm2835_gpio_lev(pin);
        }

        public static void SetResistor(uint pin, GPIOResistor value)
        {
            bcm2835_gpio_set_pud(pin, (uint)value);
        }
        #endregion Methods
        #region Enums

        /// <summary>
        /// These numbers go unchanged into the native pull setting, so they must stay 0, 1 and 2 in
        /// this order.
        /// </summary>
        public enum GPIOResistor
        {
            OFF = 0,
            PULL_DOWN = 1,
            PULL_UP = 2
        }

        public enum RPiVersion
        {
            Rev1 = 0,
            Rev2 = 1,
            BPlus = 2
        }
        #endregion Enums
    }
}
