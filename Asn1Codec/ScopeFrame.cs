/*
 * One open JSON container: kind 0 starts in state 1 awaiting names, kind 1 in state 3 for
 * elements.
 */
namespace Asn1Codec
{
    internal sealed class ScopeFrame
    {
        public int kind = 0;
        public int itemCount = 0;
        public int state = 1;

        public ScopeFrame(int kind)
        {
            this.kind = kind;
            if (kind == 1)
                this.state = 3;
        }
    }
}
