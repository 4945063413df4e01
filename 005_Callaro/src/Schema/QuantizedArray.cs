/*
 * Holds a packed byte buffer together with a ComponentType and float Min and Max arrays, written
 * under positional integer keys.
 */
using MessagePack;

namespace Callaro.Schema
{
    [MessagePackObject(false)]
    public class QuantizedArray
    {
        /// <summary>
        /// Quantized array data
        /// </summary>
        [Key(0)]
        public byte[] Buffer { get; set; }

        [Key(1)]
        public ComponentType ComponentType { get; set; }
        
        [Key(2)]
        public float[] Min { get; set; }

        [Key(3)]
        public float[] Max { get; set; }
    }
}
