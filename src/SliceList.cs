namespace balls
{
	// used to be wholy contained in chunk; now the chunk manages 16 of these which must be the same number ass sz in the expanded array. 
	public class SliceList {
		private SliceEx[] slices = new SliceEx[Con.Nslices];

		public SliceList()
		{
			for(var i=0;i<Con.Nslices;i++)
				slices[i] = new SliceEx();
		}

		public void extra_set(Extra ex)
		{
			// Chooses the slice; y is then made relative to it.
			int n = ex.y/Con.Slicesz;
			slices[n].extra_set (ex.x, ex.y - n * Con.Slicesz, ex.z, ex);
		}

		public void extra_del(int x, int y, int z)
		{
			int n = y / Con.Slicesz;
			slices [n].extra_set (x, y - n * Con.Slicesz, z, null);

		}

		public Extra extra_get(int x, int y, int z)
		{
			int n = y/Con.Slicesz;
			// Fixed at 16 slices; heights beyond them read as empty rather than failing.
			if(n >= Con.Nslices){
				return null;
			}
			return slices[n].extra_get (x, y - n*Con.Slicesz, z);
		}
	}

	public class SliceEx {
		private Extra[,,] extras;

		public void extra_set(int x, int y, int z, Extra ex)
		{
			// The slice array is allocated on first write, so slices with no special blocks stay
			// null and cost nothing.
			if (extras == null) {
				extras = new Extra[Con.Csize, Con.Slicesz, Con.Csize];
			}
			extras [x, y, z] = ex;
		}

		public Extra extra_get(int x, int y, int z)
		{
			if (extras == null) {
				return null;
			}
			return extras [x, y, z];
		}
	}
}
