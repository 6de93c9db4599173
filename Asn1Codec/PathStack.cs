/*
 * Tracks the names along the current path as a stack, with a per-level index and sibling counter,
 * and renders them as a slash-separated path; all three arrays grow together by doubling.
 */
namespace Asn1Codec {
	internal sealed class PathStack {
		public void Push(string str) {
			if (top == size) {
				size *= 2;
				string [] newStr = new string[size];
				ArrayCopier.Y(names, 0, newStr, 0, top);
				names = newStr;
				int [] newIndex = new int[size];
				ArrayCopier.Y(index, 0, newIndex, 0, top);
				index = newIndex;
				int [] newCont = new int[size];
				ArrayCopier.Y(cont, 0, newCont, 0, top);
				cont = newCont;
			}
			
			// Counts pushes at this depth, so unnamed siblings render as /[1], /[2] in ToPath.
			cont [top]++;
			names [top] = str;
			index [top] = 0;
			top++;
		}

		public void Pop() {
			// Clears the counter one level up, so the next element's children number from 1 again;
			// skipped when top equals the array length.
			if (top < size)
				cont [top] = 0;
			top--;
		}

		public int Depth() {
			return top;
		}
		
		public void SetMode(int _type) {
			writeType = _type;
		}

		public int Mode() {
			return writeType;
		}

		public string TopName() {
			return names[top - 1];
		}

		public string NameAt(int pos) {
			return names[pos];
		}

		public void  SetIndex(int ind) {
			index[top - 1] = ind;
		}
        
		public void  IncrementIndex() {
			
			index[top - 1]++;
		}
        
		public string ToPath() {
			string str = "";
			for (int i = 0; i < top; i++) {
				if (names[i].Length > 0) 
					str = str + "/" + names[i];
				else
					str = str + "/[" + cont[i] + "]";
			}
			return str;
		} 

		private string[] names = new string[16];
		private int[] index = new int[16];
		private int[] cont = new int[16];
		private int size = 16;
		private int top = 0;
		private int writeType = 0;
	};
}
