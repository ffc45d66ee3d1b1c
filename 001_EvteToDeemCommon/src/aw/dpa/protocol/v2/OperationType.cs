#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace aw.dpa.protocol.v2 {

  #region Enums
  /// <summary>
  /// Operation types which indicate batch value
  /// </summary>
  public enum OperationType {
    /// <summary>
    /// Numbers are protobuf wire values, and 0 is what an unset field decodes to.
    /// </summary>
    [pbr::OriginalName("UNKNOWN_OPERATION")] UnknownOperation = 0,
    /// <summary>
    /// Deprecated entries keep their numbers so older payloads still decode the same way.
    /// </summary>
    [pbr::OriginalName("DEPRECATED_INSERT")] DeprecatedInsert = 1,
    [pbr::OriginalName("DEPRECATED_UPDATE")] DeprecatedUpdate = 2,
    [pbr::OriginalName("DELETE")] Delete = 3,
    [pbr::OriginalName("PATCH")] Patch = 4,
    [pbr::OriginalName("POST")] Post = 5,
    [pbr::OriginalName("PUT")] Put = 6,
    [pbr::OriginalName("INTEGRATION_AW_DEVICE_DELETE")] IntegrationAwDeviceDelete = 7,
    [pbr::OriginalName("TOUCH")] Touch = 8,
    [pbr::OriginalName("FULL_STATE")] FullState = 9,
    [pbr::OriginalName("DELETE_NOT_IN_LIST")] DeleteNotInList = 10,
  }

  #endregion

}

#endregion Designer generated code
