using UnityEngine;
using System.Collections.Generic;


//用于分割多边形

public static class Triangulator
{
	/// <summary>
	/// Shoelace formula: positive for counter-clockwise contours, negative for clockwise ones. The
	/// unit square (0,0),(1,0),(1,1),(0,1) gives 1.
	/// </summary>
	private static float Area(List<Vector2> contour)
	{
		int n = contour.Count;
		
		float A = 0.0f;
		
		for(int p=n-1,q=0; q<n; p=q++)
		{
			A += contour[p].x * contour[q].y - contour[q].x * contour[p].y;
		}
		
		return A * 0.5f;
	}
	/// <summary>
	/// True when P is inside ABC or on one of its edges. ABC must be counter-clockwise for the
	/// &gt;= tests to hold.
	/// </summary>
	private static bool InsideTriangle(float Ax, float Ay, 
	                                   float Bx, float By,
	                                   float Cx, float Cy,
	                                   float Px, float Py)
	{
		float ax, ay, bx, by, cx, cy, apx, apy, bpx, bpy, cpx, cpy;
		float cCROSSap, bCROSScp, aCROSSbp;
		
		ax = Cx - Bx;  ay = Cy - By;
		bx = Ax - Cx;  by = Ay - Cy;
		cx = Bx - Ax;  cy = By - Ay;
		apx= Px - Ax;  apy= Py - Ay;
		bpx= Px - Bx;  bpy= Py - By;
		cpx= Px - Cx;  cpy= Py - Cy;
		
		aCROSSbp = ax*bpy - ay*bpx;
		cCROSSap = cx*apy - cy*apx;
		bCROSScp = bx*cpy - by*cpx;
		
		return ((aCROSSbp >= 0.0f) && (bCROSScp >= 0.0f) && (cCROSSap >= 0.0f));
	}
	
	/// <summary>
	/// Cuts an ear only if u, v, w turn counter-clockwise by more than Mathf.Epsilon and no other
	/// remaining vertex lies in the triangle. Collinear or reflex corners are rejected.
	/// </summary>
	private static bool Snip(List<Vector2> contour, int u,int v, int w, int n, int[] V)
	{
		int p;
		float Ax, Ay, Bx, By, Cx, Cy, Px, Py;
		
		Ax = contour[V[u]].x;
		Ay = contour[V[u]].y;
		
		Bx = contour[V[v]].x;
		By = contour[V[v]].y;
		
		Cx = contour[V[w]].x;
		Cy = contour[V[w]].y;
		
		if ( Mathf.Epsilon > (((Bx-Ax)*(Cy-Ay)) - ((By-Ay)*(Cx-Ax))) ) return false;
		
		for (p=0;p<n;p++)
		{
			if( (p == u) || (p == v) || (p == w) ) continue;
			Px = contour[V[p]].x;
			Py = contour[V[p]].y;
			if (InsideTriangle(Ax,Ay,Bx,By,Cx,Cy,Px,Py)) return false;
		}
		
		return true;
	}
	
	//process the verts given to a list of ints making up triangles with contour has to be a counter clock wise
	public static List<int> Process(List<Vector2> contour)
	{		
		// Returns index triples into contour. Fewer than 3 points gives an empty list.
		List<int> result = new List<int>();

		int n = contour.Count;
		if (n < 3) return result;
		
		int[] V = new int[n];
		// Orders V so the walk is always counter-clockwise. A clockwise or zero-area contour is
		// read backwards.
		if (0.0f < Area (contour)) 
		{
			for (int v = 0; v < n; v++)	V[v] = v;
		}
		else 
		{
			for (int v = 0; v < n; v++)	V[v] = (n-1) - v;
		}

		int nv = n;

		// Each cut resets the budget to 2 * nv. If it runs out with no ear found, the triangles
		// found so far are returned.
		int count = 2 * nv;
		
		int resultV = 0;
		
		for (int v=nv-1; nv>2; )
		{
			//if we loop, it is probably a non-simple polygon
			if (0 >= (count--))
			{
				//** Triangulate: ERROR - probable bad polygon!
				Debug.Log("error, bad polygon");
				return result;
			}
			
			//three consecutive vertices in current polygon, <u,v,w>
			int u = (v  < nv ) ? v : 0;     
			// Indices wrap to 0 so the three vertices stay consecutive around the loop.
			v = (u+1 < nv ) ? (u+1) : 0;     
			int w = (v+1 < nv ) ? (v+1) : 0;     
			
			if (Snip(contour,u,v,w,nv,V))
			{
				int a,b,c,s,t;
				
				//true names of the vertices
				a = V[u]; b = V[v]; c = V[w];
				
				//output Triangle
				result.Add( a );
				result.Add( b );
				result.Add( c );
				
				resultV++;
				
				//remove v from the remaining polygon
				for(s=v,t=v+1;t<nv;s++,t++) V[s] = V[t]; nv--;
				
				//resest error detection counter
				count = 2 * nv;
			}
		}
				
		return result;
	}
}
