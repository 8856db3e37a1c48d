namespace Scriptorium.Zip.Checksums
{
    /// <summary>
    /// Interface to compute a running checksum on a stream of data.  The specific implementation of
    /// this interface computes the checksum on a stream of bytes, and return the accumulated checksum
    /// as an unsigned int (a long, in .NET).
    /// </summary>
    /// <remarks>
    /// Typical usage:
    /// <code>
    /// IChecksum crc = new Adler32();
    /// crc.Update(myarray);
    /// long checkSum = crc.Value;
    /// </code>
    /// </remarks>
    interface IChecksum
    {
        /// <summary>
        /// Returns the data checksum computed so far.
        /// </summary>
        long Value{ get; }

        /// <summary>
        /// Resets the data checksum as if no update was ever called.
        /// </summary>
        void Reset();

        /// <summary>
        /// Adds one byte to the data checksum.
        /// </summary>
        /// <param name="value">
        /// the data value to add.  The high byte of the int is ignored.
        /// </param>
        [Windows.Foundation.Metadata.DefaultOverload]
        [Windows.Foundation.Metadata.Overload("Update3")]
        void Update(int value);

        /// <summary>
        /// Updates the data checksum with the bytes taken from the array.
        /// </summary>
        /// <param name="buffer">
        /// buffer an array of bytes
        /// </param>
        [Windows.Foundation.Metadata.Overload("Update1")]
        void Update(byte[] buffer);

        /// <summary>
        /// Adds the byte array to the data checksum.
        /// </summary>
        /// <param name="buffer">
        /// The buffer which contains the data
        /// </param>
        /// <param name="offset">
        /// The offset in the buffer where the data starts
        /// </param>
        /// <param name="count">
        /// the number of data bytes to update.
        /// </param>
        [Windows.Foundation.Metadata.Overload("Update2")]
        void Update(byte[] buffer, int offset, int count);
    }
}
