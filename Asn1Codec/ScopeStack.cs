/*
 * A stack of ScopeFrame objects for JsonWriter. GetState and SetState act on the innermost frame,
 * or on rootState when no frame is open. Popping the last frame sets rootState to 4, and Clear
 * returns it to 0.
 */
namespace Asn1Codec {
    internal sealed class ScopeStack {
        private ObjectList frames = new ObjectList();
        private ScopeFrame current = null;
        private int rootState = 0;
        public void Push(int x) {
            // Kinds other than 0 and 1 are ignored without pushing anything.
            if (x != 0 && x != 1)
                return;
            this.frames.Add((object)new ScopeFrame(x));
            this.current = (ScopeFrame)this.frames.e(this.frames.Y() - 1);
        }

        public void Pop() {
            // Popping an empty stack does nothing and leaves rootState as it is.
            if (this.frames.Y() > 0) {
                this.frames.t(this.frames.Y() - 1);
                this.current = this.frames.Y() > 0 ? (ScopeFrame)this.frames.e(this.frames.Y() - 1) : null;
                if (this.current != null)
                    return;
                this.rootState = 4;
            }
        }

        /// <summary>
        /// IncrementCount and GetCount need an open frame, because current is null when none is
        /// open.
        /// </summary>
        public void IncrementCount() {
            ++this.current.itemCount;
        }

        public int GetCount() {
            return this.current.itemCount;
        }

        public int GetDepth() {
            return this.frames.Y();
        }

        public bool HasScope() {
            return this.current != null;
        }

        public void Clear() {
            this.frames.Clear();
            this.current = null;
            this.rootState = 0;
        }

        public int GetState() {
            return this.current == null ? this.rootState : this.current.state;
        }

        public void SetState(int x) {
            if (this.current != null)
                this.current.state = x;
            else
                this.rootState = x;
        }
    }
}
