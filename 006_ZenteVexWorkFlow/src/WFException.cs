/*
 * Defines a serializable exception that carries an integer, keeps it across serialization and
 * appends it to the message text.
 */
using System;
using System.Runtime.Serialization;

namespace ZenteVex.WorkFlow
{
    [Serializable()]
    public class WFException : ApplicationException, ISerializable
    {
        private int value;

        public WFException() { }
        public WFException(string message) : base(message) { }
        public WFException(string message, Exception inner) : base(message, inner) { }
        /// <summary>
        /// Only this constructor sets the integer; the other three leave it at 0.
        /// </summary>
        public WFException(string message, int value) : base(message) { this.value = value; }


        public WFException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            // The key must match the one written in GetObjectData, or deserialization throws.
            value = info.GetInt32("Value");
        }

        public int Value { get { return value; } }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            info.AddValue("Value", value);
        }

        public override string Message
        {
            get
            {
                // The line is added even when the value is 0; for example, "Bad step" with 3 reads
                // "Bad step", newline, "Value: 3".
                string additional = string.Format("Value: {0}", value);
                return base.Message + Environment.NewLine + additional;
            }
        }
    }
}
