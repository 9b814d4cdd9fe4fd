using System;
using System.Runtime.Serialization;

namespace IntactVisionServer.Common
{
    /// <summary>
    /// A stored result or a webcam frame; the images are BMP files.
    /// </summary>
    [DataContract]
    public class IntactVisionResult
    {
        [DataMember]
        public byte[] VideoImage { get; set; }

        [DataMember]
        public byte[] ResultImage { get; set; }

        [DataMember]
        public double[] Anomalies { get; set; }

        [DataMember]
        public DateTime TimeStamp { get; set; }
    }
}
