/*
 * Renders an ITree as HTML plus inline JavaScript for the dTree script loaded from the layouts
 * folder. Markup emits Open All and Close All links and creates a script object named tree_N. It
 * then walks the nodes depth-first, adding one entry per node with its id, its parent's id, an
 * encoded name and an icon path, and finally writes the object into the page. A static serial
 * gives each rendered tree its own script name, so several trees can share one page.
 */
using System.Collections;
using System.Text;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebPartPages;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.Utilities;
using System.Web;

namespace ZenteVex.View
{
	public class TreeDTreeImpl : ITree
	{
		private string name;
		/// <summary>
		/// Shared by all instances and advanced once per Markup call, so the first render is named
		/// tree_1 and the next tree_2.
		/// </summary>
		private static int treeSerial = 1;
		INode root;

		public TreeDTreeImpl(string theName, INode theRoot)
		{
			name = theName;
			root = theRoot;
		}

		public virtual string Name 
		{
			get
			{
				return name;
			}
		}

		public bool Overflow
		{
			get
			{
				return false;
			}
		}

		public virtual INode Root
		{
			get
			{
				return root;
			}
		}

		public int GetCount()
		{
			return 0;
		}
			
		public string GetMarkup(string theContents)
		{
			return Markup;
		}

		public virtual string Markup
		{
			get
			{
				// Without a root no script or links are emitted at all.
				if (root == null)
				{
					return "";
				}
				
				string treeName = "tree_" + getTreeSerial();
				StringBuilder sb = new StringBuilder(500);
				
				sb.AppendFormat(@"
					<script type='text/javascript' src='/_layouts/1033/dtree.js'></script>
					<link rel='StyleSheet' href='/_layouts/1033/styles/dtree.css' type='text/css'/>
					<table>
					<tr>
						<td valign='top' class='ms-vb2'>
							<a href='javascript: {0}.openAll();'>Open All</a> |
							<a href='javascript: {0}.closeAll();'>Close All</a>
						</td>
					</tr>
					<tr>
						<td>", treeName);
				
				sb.Append("<script type='text/javascript'>\n");
				sb.Append(treeName + " = new dTree('" + treeName + "');\n");
				// The root is added with parent id -1, which marks it as top-level for dTree.
				// Names go through SPEncode.ScriptEncode so a quote in a name cannot end the
				// single-quoted JavaScript string.
				sb.Append(treeName + ".add(" + root.Id + ", -1, '" + 
					SPEncode.ScriptEncode(root.Name) + "', '', '_layouts/images/img/folder.gif');\n");
				
				IList children = root.Children;
				
				for (IEnumerator enumerator = children.GetEnumerator();
					enumerator.MoveNext() == true;)
				{
					INode child = (INode) enumerator.Current;
					
					processNode(child, treeName, sb);
				}
				
				sb.AppendFormat(@"
								document.write({0});
							</script>
						</td>
					</tr>
				</table>", treeName);
				
				return sb.ToString();
			}
		}
		
		private void processNode(INode theNode, string theTreeName, StringBuilder sb)
		{
			string img = theNode.ImageName;
			
			// Each non-root node must have a non-null Parent, whose id places this entry under it;
			// the icon file name comes from ImageName under the img folder.
			sb.Append(theTreeName + ".add(" + theNode.Id + ", " + theNode.Parent.Id + ", '" +
				SPEncode.ScriptEncode(theNode.Name) + "', '', '_layouts/images/img/" + img + "');\n");
			
			IList children = theNode.Children;
			
			// A null child list is treated as a leaf.
			if (children != null)
			{
				for (IEnumerator enumerator = children.GetEnumerator();
					enumerator.MoveNext() == true;)
				{
					INode child = (INode) enumerator.Current;
					
					processNode(child, theTreeName, sb);
				}
			}
		}
		
		private int getTreeSerial()
		{
			int treeNum;
			
			lock(this)
			{
				treeNum = treeSerial++;
			}
			
			return treeNum;
		}
		
	}
}
