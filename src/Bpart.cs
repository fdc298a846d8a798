/*
 * A tree of model parts where each part holds its own Shape geometry, a local transform and a list
 * of children. The add_* helpers append geometry to the shape, most of them scaled by add_scale.
 * onupdate combines the transforms from this part up through its parents, appends the shape into a
 * shared Vthing and recurses into the children. Most accessors guard the parts list with a lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using balls.obj;
using OpenTK;

namespace balls {
public class Bpart {
	public bool todel;
	public bool invisible;
	Shape shape = new Shape();
	public DayLight light = new DayLight(1.0f,1.0f);
	public float angle;
	public Bpart parent;
	public Vector3 center;
	public Vector3 offset;
	public Vector3 hinge;
	public Matrix4 misc = Matrix4.Identity;
	public float angle2;
	public Vector3 axis = new Vector3(0.0f,1.0f,0.0f);
	public Vector3 axis2 = new Vector3(0.0f,1.0f,0.0f);
	List<Bpart> parts = new List<Bpart>();
	/// <summary>
	/// The ball, head, wedge and hexagon helpers multiply their sizes by this, and
	/// translation-based helpers multiply their move vector. add copies it to new children.
	/// </summary>
	public float add_scale = 1.0f;
	public Bpart(Bpart p,DayLight light) {
		parent = p;
		this.light = light;
		angle = 0;
	}
	
	public void make_invisible(bool x) {
		invisible = x;
		foreach(Bpart p in parts) {
			p.make_invisible(x);
		}
	}
	public List<Bpart> parts_list() {
		var l = new List<Bpart>();
		lock(parts) {
			foreach(Bpart b in parts) {
				l.Add(b);
			}
		}
		return l;
	}
	public Bpart parts_get(int x) {
		lock(parts) {
			return parts[x];
		}
	}
	/// <summary>
	/// The new child is linked to this part and shares its light and add_scale.
	/// </summary>
	public Bpart add() {
		Bpart bp = new Bpart(this,light);
		lock(parts) {
			parts.Add(bp);
		}
		bp.light = light;
		bp.add_scale = add_scale;
		return bp;
	}
	public void parts_add(Bpart bp) {
		lock(parts) {
			parts.Add(bp);
		}
	}
	public int parts_count() {
		lock(parts) {
			return parts.Count();
		}
	}
	public void add_init(DayLight light) {
		this.light = light;
		cleanup();
	}
	public void clear() {
		lock(parts) {
			parts.Clear();
		}
	}
	/// <summary>
	/// Resets offset, both angles and the shape, then resets children recursively, passing down
	/// this part's light. Hinge, center, misc and the axes are kept.
	/// </summary>
	public void cleanup() {
		offset = new Vector3(0,0,0);
		angle = 0;
		angle2 = 0;
		shape.init();
		lock(parts) {
			foreach(Bpart p in parts) {
				p.light = light;
				p.cleanup();
			}
		}
	}
	 
	/// <summary>
	/// Under OpenTK's row-vector convention a vertex goes through xin first, then these steps in
	/// the written order: hinge shift, misc, rotation about axis2, rotation about axis, negative
	/// hinge shift, offset and center.
	/// </summary>
	public Matrix4 transform(Matrix4 xin) {
		Matrix4 x = xin * Matrix4.CreateTranslation(hinge);
		x = x * misc;
		x = x * Matrix4.CreateFromAxisAngle(axis2,angle2);
		x = x * Matrix4.CreateFromAxisAngle(axis,angle);
		x = x * Matrix4.CreateTranslation(-hinge);
		x = x * Matrix4.CreateTranslation(offset);
		x = x * Matrix4.CreateTranslation(center);
		return x;
	}
	/// <summary>
	/// Scales by the given scale only; add_scale is not applied here.
	/// </summary>
	public void add_frommodel(OModel model, DayLight light, float scale) {
		Matrix4 mat = Matrix4.Identity;
		mat = mat * Matrix4.CreateScale(scale);
		model.build(shape, light,mat,false);
	}
	public void add_flower(float width, DayLight light, Mtexture mtex) {
		shape.draw_mtexture(mtex);
		shape.draw_flower(width,light);
	}

	/// <summary>
	/// Draws two balls of the same size, the front texture with 0.1/0.3 and the back texture with
	/// 0.4/0.7, where add_ball passes 0/1.
	/// </summary>
	public void add_head(float width, float height, int n, DayLight light, 
		Mtexture mtex, Mtexture back,Matrix4 mat) {
		shape.addmatrix(mat);
		shape.draw_mtexture(mtex);
		shape.draw_ball(width*add_scale,height*add_scale,n,light,mtex,0.1f,0.3f);

		shape.draw_mtexture(back);
		shape.draw_ball(width*add_scale,height*add_scale,n,light,back,0.4f,0.7f);
	}

	public void add_ball(float width, float height, int n, DayLight light, Mtexture mtex,Matrix4 mat) {
		shape.addmatrix(mat);
		shape.draw_mtexture(mtex);
		shape.draw_ball(width*add_scale,height*add_scale,n,light,mtex,0f,1f);
	}
	public void add_wedge(float w1, float h1, float w2, float h2, float depth, Tname tn, Matrix4 mat) {
		add_wedge(w1,h1,w2,h2,depth,Tlist.get(tn),mat);
	}
	
	public void add_wedge(float w1, float h1, float w2, float h2, float depth, Mtexture texture, Matrix4 mat) {
		shape.addmatrix(mat);
		shape.draw_wedge(w1*add_scale, h1*add_scale, w2*add_scale, h2*add_scale, 
			depth*add_scale, texture, light);
	}
	public void add_wedge(float w1, float h1, float w2, float h2, float depth, Mtexture texture, Vector3 mov) {
		shape.addmatrix(Matrix4.CreateTranslation(mov*add_scale));
		shape.draw_wedge(w1*add_scale, h1*add_scale, w2*add_scale, h2*add_scale, 
			depth*add_scale, texture, light);
	}
	public void add_box(float width, float height, float depth, Tname tn, DayLight light) {
		add_box(width,height,depth,Tlist.get(tn),light);
	}
	public void add_box(float width, float height, float depth, Mtexture mtex, DayLight light) {
		shape.draw_mtexture(mtex);
		shape.draw_box(width, height, depth, light);
	}
	public void add_rectangle(float width, Mtexture mtex, DayLight light, Vector3 mov) {						
		shape.addmatrix(Matrix4.CreateTranslation(mov*add_scale));
		shape.draw_mtexture(mtex);
		shape.draw_rectangle(width, light);
	}
	public void add_hexagon(float radius, float height, Tname tn) {
		add_hexagon(radius,height,Tlist.get(tn),new Vector3(0f,0f,0f),0f,0f);
	}
	public void add_hexagon(float radius, float height, Mtexture m) {
		add_hexagon(radius,height,m,new Vector3(0f,0f,0f),0f,0f);
	}
	public void add_tool(Item tool, DayLight light) {
		Blockdb.draw_tool(shape,tool,light);
	}
	public void add_hexagon(float radius, float height, Tname tn, Vector3 mov, float roty, float rotx) {
		add_hexagon(radius,height,Tlist.get(tn),mov,roty,rotx);
	}
	
	
	/// <summary>
	/// The placement matrix is a Y rotation, then an X rotation, then a translation by mov scaled
	/// by add_scale.
	/// </summary>
	public void add_hexagon(float radius, float height, Mtexture texture, Vector3 mov, float roty,float rotx) {
	
		Matrix4 mat = Matrix4.Identity;
		mat *= Matrix4.CreateRotationY(roty);
		mat *= Matrix4.CreateRotationX(rotx);
		mat *= Matrix4.CreateTranslation(mov * add_scale);
		shape.addmatrix(mat);
		shape.draw_mtexture(texture);
		shape.draw_hexagon(radius*add_scale, height*add_scale, light);
	}
	
	/// <summary>
	/// The transform is built from this part up to the root, so this part's transform comes before
	/// each ancestor's. Children are appended before this part. An invisible part skips only its
	/// own append, and its children still run.
	/// </summary>
	public void onupdate(double elap, Vthing thing) {
		Matrix4 acc = Matrix4.Identity;
		for(Bpart b = this;b != null;b = b.parent) {
			acc = b.transform(acc);
		}
		lock(parts) {
			foreach(Bpart p in parts) {
				p.onupdate(elap,thing);
			}
		}
		if(invisible) {
			return;
		}
		shape.append(thing, acc); 
	}
}
}
