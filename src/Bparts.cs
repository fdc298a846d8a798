/*
 * Rebuilds one shared Vthing from all top-level parts on each update, creating it on first use,
 * then drops parts marked todel and uploads it. onrender draws that Vthing, so onupdate must run
 * first.
 */
using System.Collections.Generic;
using OpenTK;

namespace balls {
public class Bparts {
	Vthing thing; 
	List<Bpart> sprites = new List<Bpart>();
	public Bparts() {
	}
	public void add(Bpart sp) {
		sprites.Add(sp);
	}
	public void onupdate(double elap) {
		if(thing == null) {
			thing = new Vthing("bparts");
		}
		thing.init();
		
		var todel = new List<Bpart>();
		lock(sprites) {
			foreach(Bpart sp in sprites) {
				sp.onupdate(elap,thing);
				if(sp.todel) {
					todel.Add(sp);
				}
			}
		}
		lock(sprites) {
			foreach(Bpart z in todel) {
				sprites.Remove(z);
			}
		}
		thing.upload();
	}
	public void onrender() {
		thing.render();
	}
}
}
