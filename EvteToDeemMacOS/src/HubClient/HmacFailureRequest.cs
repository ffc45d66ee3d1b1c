namespace EvteTo.Deem.MacOS.HubClient;

//  struct HmacFailureRequest
//  {
//      uint64 modeLen;
//      int    error;
//  };
public class HmacFailureRequest
{
    /// <summary>
    /// Carries no state; every instance serialises to the same bytes.
    /// </summary>
    public HmacFailureRequest()
    {

    }

    /// <summary>
    /// Produces 12 bytes: an 8-byte modeLen followed by a 4-byte error code, both in host byte
    /// order, with no padding between them.
    /// </summary>
    public byte[] ToByteArray()
    {
        // Length of the error field that follows.
        ulong modeLen = sizeof(int);
        int error = (int)MessageType.HMACFailureMessage; // SMAAS_ERROR_INVALID_HMAC_REQUEST

        byte[] data = new byte[sizeof(ulong) + sizeof(int)];
        int offset = 0;

        Buffer.BlockCopy(BitConverter.GetBytes(modeLen), 0, data, offset, sizeof(ulong));
        offset += sizeof(ulong);

        Buffer.BlockCopy(BitConverter.GetBytes(error), 0, data, offset, sizeof(int));

        return data;
   }
}
