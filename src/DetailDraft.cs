/*
 * Holds one detail-page draft as public fields with non-null string and list defaults, so the
 * session state can carry it through JavaScriptSerializer.
 */
using System;
using System.Web.Script.Serialization;

namespace AIModelStudioWpf
{
    internal sealed class DetailDraft
    {
        public DateTime CreatedAt;
        public string Title = "";
        public System.Collections.Generic.List<string> ModelImages = new System.Collections.Generic.List<string>();
        public string ClothingFront = "";
        public string ClothingBack = "";
        public System.Collections.Generic.List<string> ClothingDetails = new System.Collections.Generic.List<string>();
        public string StyleName = "";
        public string Sku = "";
        public string Color = "";
        public string Fabric = "";
        public string Highlights = "";
        public string SizeInfo = "";
        public string SizeDetail = "";
        public string Requirement = "";
        /// <summary>
        /// For OperationStateStore's emptiness check, Title, SizeDetail, BoardEnabled and BoardRefs
        /// do not count; a draft with only these set is treated as empty.
        /// </summary>
        public string BoardEnabled = "";
        public string BoardRefs = "";
    }
}
