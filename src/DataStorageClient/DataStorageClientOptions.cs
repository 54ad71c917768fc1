namespace DataStorageClient
{
    public static class DataStorageClientOptions
    {
        private const string DataStorageClientSection = "DataStorageClient";

        private static bool s_isOptionsLoaded = false;
        // The number of elements to checkout which triggers compression. A negative number means never compress.
        /// <summary>
        /// Defaults to -1, so when the profile has no value compression stays off.
        /// </summary>
        private static int s_thresholdOfCompressingElementsToBorrow = -1;

        public static void LoadOptions()
        {
            if (s_isOptionsLoaded)
            {
                return;
            }

            s_thresholdOfCompressingElementsToBorrow = DataStorageServices.OptionsService.getProfileInt(DataStorageClientSection,
                "ThresholdOfCompressingElementToBorrow",
                s_thresholdOfCompressingElementsToBorrow);

            // Set only after the read, so an exception from the options service leaves it false
            // and the next call retries the load.
            s_isOptionsLoaded = true;
        }

        public static bool NeedCompressElementsToCheckout(int countOfElementsToCheckout)
        {
            LoadOptions();
            // Zero means every checkout is compressed, even an empty one. With a threshold of 500,
            // 499 elements are sent uncompressed and 500 are compressed.
            return s_thresholdOfCompressingElementsToBorrow >= 0 && countOfElementsToCheckout >= s_thresholdOfCompressingElementsToBorrow;
        }
    }
}
