using System;
using System.Linq;
using System.Net.Sockets;

namespace JALREREN.Electron.Wrapper.BacnetDiscovery
{
    class BACnetService
    {
        public BACnetService()
        {
        }
    }

    class BACnetServiceRequest : BACnetService
    {
        public BACnetServiceRequest()
        {
        }
    }

    class BACnetServiceResponse : BACnetService
    {
        public BACnetServiceResponse()
        {
        }
    }

    class BACnetServiceIndication : BACnetService
    {
        public BACnetServiceIndication()
        {
        }
    }

    class BACnetServiceConfirm : BACnetService
    {

        public BACnetServiceConfirm()
        {
        }
    }

    /// <summary>
    /// Static class to manipulate the BAC net Object tag value
    /// </summary>
    public static class BACnetTag
    {
        /// <summary>
        /// The contents of Tag number field always contains a binary integer encoding of the context-specific or primitive data type field of the tag.
        /// Value ranges from 0 to 15.
        /// </summary>
        /// <param name="tag"></param>
        /// <returns></returns>
        public static byte TagNumber(byte tag)
        {
            // Upper four bits, 0 to 15. For example, tag 0x3A gives 3.
            return ((byte)((tag >> 4) & 0x0F));
        }


        /// <summary>
        /// Value        | Class
        ///   0x0        | Context-specific Tag
        ///   0x8        | Application Tag
        /// </summary>
        /// <param name="tag"></param>
        /// <returns></returns>
        public static byte Class(byte tag)
        {
            // Returns bit 3 shifted down, so the result is 0 or 1, not 0x0 or 0x8. Compare with 1.
            // For example, 0x3A gives 1.
            return ((byte)((tag >> 3) & 0x01));
        }

        /// <summary>
        /// if (Class bit = 0)[0x00 - 0x06] : Number of octets used to encode the value of the context-specific item.
        /// if Class bit = 1)[0x00]         : Boolean data type has value of zero( False )
        /// if Class bit = 1)[0x01]         : Boolean data type has value of one( True )
        /// </summary>
        /// <param name="tag"></param>
        /// <returns></returns>
        public static byte LenValType(byte tag)
        {
            // Lower three bits only, 0 to 7, because bit 3 is the class bit. For example, 0x3A
            // gives 2.
            return ((byte)(tag & 0x07));
        }


    }

    class TransactionStateMachine
    {
        public TransactionStateMachine()
        {
        }
    }
}
