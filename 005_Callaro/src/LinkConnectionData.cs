/*
 * Subclasses LinkCode with itself as the type argument and fixes the primary key to "ql".
 */
using MessagePack;
using SIPSorcery.Net;

namespace Callaro
{
    public class LinkConnectionData : LinkCode<LinkConnectionData>
    {
        public override string PrimaryKey => "ql";

        public LinkConnectionData() { }

        /// <summary>
        /// Passes the link id through to the base constructor unchanged.
        /// </summary>
        public LinkConnectionData(string linkId) : base(linkId)
        {
        }
    }

}
