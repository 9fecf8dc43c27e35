using Rendario.Applications.SAL.Imaging;
using System.Collections.Generic;

namespace Plugin.SEM.Autofunctions.ACB {
    /// <summary>
    /// Storage for LUT.
    /// </summary>
    public class LutStorage {

        /// <summary>
        /// Stores the digital contrast and brightness settings.
        /// </summary>
        /// <param name="dataSource">The data source used.</param>
        public void StoreState(IImageDataSource dataSource) {
            // Only gain, gamma and offset are captured; no other LUT state is restored.
            Lut dataToStore = new Lut {
                DigitalGain = dataSource.LUT.DigitalGain,
                DigitalGamma = dataSource.LUT.DigitalGamma,
                DigitalOffset = dataSource.LUT.DigitalOffset
            };
            // The indexer overwrites, so storing a source twice keeps only its latest state.
            this.storage[dataSource] = dataToStore;
        }

        /// <summary>
        /// Restore the digital contrast and brightness setttings.
        /// </summary>
        /// <param name="dataSource">The data source used.</param>
        public void RestoreState(IImageDataSource dataSource) {
            Lut storedLut;
            // Sources never stored are left unchanged.
            if (this.storage.TryGetValue(dataSource, out storedLut)) {
                dataSource.LUT.DigitalGain = storedLut.DigitalGain;
                dataSource.LUT.DigitalGamma = storedLut.DigitalGamma;
                dataSource.LUT.DigitalOffset = storedLut.DigitalOffset;
            }
        }

        /// <summary>
        /// Restore all LUTs.
        /// </summary>
        public void RestoreAll() {
            // RestoreState only reads the dictionary, so iterating its keys here does not modify
            // the collection.
            foreach (IImageDataSource source in this.storage.Keys) {
                this.RestoreState(source);
            }
        }

        /// <summary>
        /// Internal storage class for the LUT values.
        /// </summary>
        private class Lut {
            public double DigitalGain { get; set; }
            public double DigitalGamma { get; set; }
            public double DigitalOffset { get; set; }
        }

        /// <summary>
        /// The storage.
        /// </summary>
        private Dictionary<IImageDataSource, Lut> storage = new Dictionary<IImageDataSource, Lut>();
    }
}
