/*
 * Builds the hub wire frame for a WFSetUpMessage that carries the given settings as JSON.
 */
using Newtonsoft.Json;
using System.Text;
using EvteTo.Deem.Common.HubClient;

namespace EvteTo.Deem.MacOS.HubClient
{
    /// <summary>
    /// Response to the WFSetUp message
    /// </summary>
    public class WFSetUpMessageResponse
    {
        private readonly Common.HubClient.HubSettings hubSettings;

        public WFSetUpMessageResponse(Common.HubClient.HubSettings hubSettings)
        {
            this.hubSettings = hubSettings;
        }

        public byte[] ToByteArray()
        {
            var jsonPayloadBytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(this.hubSettings));

            // The frame is 12 bytes of header plus the payload. A 100-byte JSON payload gives a
            // length field of 104 (payload plus the 4-byte type) and a 112-byte buffer, matching
            // what HubTransport.ReceiveAsync expects.
            var responseBuffer = new byte[12 + jsonPayloadBytes.Length];
            int offset = 0;
            Buffer.BlockCopy(BitConverter.GetBytes(jsonPayloadBytes.Length + 4L), 0, responseBuffer, offset, 8);
            offset += 8;
            Buffer.BlockCopy(BitConverter.GetBytes((int)MessageType.WFSetUpMessage), 0, responseBuffer, offset, 4);
            offset += 4;
            Buffer.BlockCopy(jsonPayloadBytes, 0, responseBuffer, offset, jsonPayloadBytes.Length);

            return responseBuffer;
        }
    }
}
