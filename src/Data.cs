using System;

namespace DPFP
{
    /// <summary>
    /// Serialized data handed between the caller and the native engines: the bytes and their
    /// count.
    /// </summary>
    public abstract class Data
    {
        private Byte[] _bytes;

        /// <summary>
        /// Keeps a copy of the bytes, so later changes to the caller's array do not affect it.
        /// </summary>
        public void DeSerialize(Byte[] bytes)
        {
            _bytes = (Byte[])bytes.Clone();
        }

        public Byte[] Bytes
        {
            get { return _bytes; }
        }

        public Int32 Size
        {
            get { return _bytes == null ? 0 : _bytes.Length; }
        }
    }

    /// <summary>
    /// A raw fingerprint image.
    /// </summary>
    public class Sample : Data
    {
    }

    /// <summary>
    /// Features extracted from one sample, for enrollment or for verification.
    /// </summary>
    public class FeatureSet : Data
    {
    }

    /// <summary>
    /// The template that Enrollment builds from several enrollment feature sets.
    /// </summary>
    public class Template : Data
    {
    }
}
