/*
 * Renders a SharePoint web part that shows an Active Directory phone book: an LDAP search is
 * cached as an XML file, and XSL stylesheets turn that file into a drop-down list, a tree and a
 * contact card, with a search box that picks entries in the list. On a full page request
 * CreateChildControls validates the settings, refreshes the cached file when it is missing or
 * older than the update period, reloads it into _lorlatroXmlDoc and builds the controls around it.
 * Client script registered in OnLoad sends the chosen key back through an ASP.NET client callback.
 * RaiseCallbackEvent renders the matching card into _callres, and GetCallbackResult returns that
 * HTML for the browser to insert into the card cell. The helpers return a success flag with a
 * message, which CreateChildControls shows as text in the part.
 */
using System;
using System.Data;
using System.Xml;
using System.Xml.Xsl;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.SessionState;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.IO;
using System.DirectoryServices;
using System.Net;

using Microsoft.SharePoint.WebControls;
	
namespace TelvoZo
{
	/// <summary>
	/// Web part that also serves ASP.NET client callbacks through ICallbackEventHandler, so the
	/// contact card can be replaced without a full postback; the fixed Guid gives the class a
	/// stable COM identity.
	/// </summary>
	[Guid("987eb961-5084-4c9d-bf1f-01b7ba47dda6")]
	public class TelvoZo : System.Web.UI.WebControls.WebParts.WebPart, System.Web.UI.ICallbackEventHandler
    {
        //-----------------
        #region Constants
        //-----------------

        const string  _appname = "TelvoZo";
        /// <summary>
        /// Fallback cache file path; the xmllink setter restores it when given an empty string.
        /// </summary>
        const string  _defxmllink = @"c:\LorlatroDirectory.xml";
        //-----------------
		#endregion
		//-----------------

		//-----------------
        #region Variables
        //-----------------
        
        string _qryfields = "title,department,name,mail,mobile,telephoneNumber,description,physicalDeliveryOfficeName,sAMAccountName";
        /// <summary>
        /// LDAP filter; the default matches user objects that have both a title and a department.
        /// </summary>
        string _qryfilter = "(&(title=*)(department=*)(objectClass=user))";
        string _qrypath = "LDAP://DC=home,DC=local";
        /// <summary>
        /// Comma-separated attribute names that define the tree levels from top to leaf;
        /// UpdateTreeView passes them to the tree stylesheet and builds one binding per level.
        /// </summary>
        string _qrykeys = "title,department,name";
        /// <summary>
        /// Credentials for the directory bind; the password property is marked sensitive for
        /// personalization.
        /// </summary>
        string _qrylogin;
        string _qrypass;
        /// <summary>
        /// Maximum age in hours of the cache file before IsFreshXml reports it stale.
        /// </summary>
        int    _updatehours = 24;

        /// <summary>
        /// Cache file written by UpdateXml and read by IsFreshXml and IsReadyXml, always mapped
        /// through MapPathSecure before use.
        /// </summary>
        string _xmllink  = _defxmllink;
        /// <summary>
        /// Stylesheets for the tree, the contact card and the drop-down list, in that order.
        /// </summary>
        string _xsllink  = @"c:\LorlatroTreeView.xsl";
        string _xsllink2 = @"c:\LorlatroContact.xsl";
        string _xsllink3 = @"c:\LorlatroSelect.xsl";
        string _csslink  = "http://portal.example/_layouts/1033/styles/TelvoZo/TelvoZo.css";
        /// <summary>
        /// Captions placed in front of the drop-down list and the search box.
        /// </summary>
        string _nameselect = "Выбор: ";
        string _namesearch = "Поиск: ";

        /// <summary>
        /// Pixel height of the scrolling panel that holds the tree.
        /// </summary>
        int _treeheight = 200;

	    /// <summary>
	    /// Placement of the tree block and the contact card: the first two values put them side by
	    /// side, the last two stack them.
	    /// </summary>
	    public enum contentorient {Left2Right, Right2Left, Top2Bottom, Bottom2Top};
	    contentorient _cntorient = contentorient.Left2Right;

        /// <summary>
        /// HTML of the last contact card rendered by UpdateContact; CreateChildControls puts it in
        /// the card cell on a full request, and GetCallbackResult returns it on a callback.
        /// </summary>
        string _callres;
        
        /// <summary>
        /// Directory data loaded by CreateChildControls and reused by the callback handler within
        /// the same request.
        /// </summary>
        XmlDocument _lorlatroXmlDoc;

        /// <summary>
        /// Child controls kept as fields so the update helpers can bind them by reference.
        /// </summary>
        TextBox lorlatroTb;
	    DropDownList lorlatroDdl;  
        Panel lorlatroP;
        TreeView lorlatroTv;
        
        //-----------------
		#endregion
		//-----------------

        public TelvoZo()
        {
            // Export skips personalizable properties marked sensitive, which here is the LDAP
            // password.
            ExportMode = WebPartExportMode.NonSensitiveData;
        }

        //-----------------
        #region Properties
        //-----------------

        [Personalizable(PersonalizationScope.Shared),
         WebBrowsable(true),
         WebDisplayName("Attributes (required)"),
         WebDescription("Attributes for request to Active Directory (for example, name,title,description)")]
        public string qryfields
        {
            get { return _qryfields; }
            set { _qryfields = value; }
        }

        [Personalizable(PersonalizationScope.Shared),
         WebBrowsable(true),
         WebDisplayName("Filter (required)"),
         WebDescription("Filter for request (for example, (&(title=*)(objectClass=user)))")]
        public string qryfilter
        {
            get { return _qryfilter; }
            set { _qryfilter = value; }
        }

        [Personalizable(PersonalizationScope.Shared),
         WebBrowsable(true),
         WebDisplayName("Keys (required)"),
         WebDescription("Keys attributes used for XSLT transform (for example, title,department,name)")]
        public string qrykeys
        {
            get { return _qrykeys; }
            set { _qrykeys = value; }
        }

        [Personalizable(PersonalizationScope.Shared),
        WebBrowsable(true),
        WebDisplayName("Domain (required)"),
        WebDescription("Domain (for example, LDAP://DC=home,DC=local or LDAP://server.local:port)")]
        public string qrypath
        {
            get { return _qrypath; }
            set { _qrypath = value; }
        }

        [Personalizable(PersonalizationScope.Shared),
         WebBrowsable(true),
         WebDisplayName("User name (required)"),
         WebDescription("User name for LDAP request (for example, administrator)")]
        public string qrylogin
        {
            get { return _qrylogin; }
            set { _qrylogin = value; }
        }

        /// <summary>
        /// The second attribute argument marks this value sensitive, so it is left out when the
        /// part is exported under NonSensitiveData.
        /// </summary>
        [Personalizable(PersonalizationScope.Shared, true),
         WebBrowsable(true),
         WebDisplayName("Password (required)"),
         WebDescription("Password of user (for example, 12345678)")]
        public string qrypass
        {
            get { return _qrypass; }
            set { _qrypass = value; }
        }

        /// <summary>
        /// Update period, tree height and file paths are per-user personalization, while the query
        /// settings above are shared by all users.
        /// </summary>
        [Personalizable(PersonalizationScope.User),
         WebBrowsable(true),
         WebDisplayName("Update period in hours (required)"),
         WebDescription("Update period in hours (min 1 hour)")]
        public int updatehours
        {
            get { return _updatehours; }
            // Clamps the period to at least one hour, e.g. 0 or -5 is stored as 1, so a newly
            // written file is reused for at least an hour.
            set { if(value<1) value=1; _updatehours = value; }
        }


        [Personalizable(PersonalizationScope.Shared),
        WebBrowsable(true),
        WebDisplayName("Web part orientation"),
        WebDescription("Orientation of web part (horizontal or vertical)")]
        public contentorient cntorient
        {
            get { return _cntorient; }
            set { _cntorient = value; }
        }

        [Personalizable(PersonalizationScope.User),
         WebBrowsable(true),
         WebDisplayName("Tree height (required)"),
         WebDescription("Height of tree")]
        public int treeheight
        {
            get { return _treeheight; }
            set { _treeheight = value; }
        }

        [Personalizable(PersonalizationScope.User),
         WebBrowsable(true),
         WebDisplayName("Relative path to XML file (required)"),
         WebDescription("Relative path to XML file for result of LDAP request (for example: /TelvoZo/LorlatroDirectory.xml)")]
        public string xmllink
        {
            get { return _xmllink; }
            // An empty path falls back to the default cache file rather than leaving the part
            // without one.
            set { if(value.Length==0) value=_defxmllink; _xmllink = value; }
        }

        [Personalizable(PersonalizationScope.User),
         WebBrowsable(true),
         WebDisplayName("Relative path to XSL file (required)"),
         WebDescription("Relative path to XSL file for transform XML to tree (for example: /TelvoZo/LorlatroTreeView.xsl)")]
        public string xsllink
        {
            get { return _xsllink; }
            set { _xsllink = value; }
        }

        [Personalizable(PersonalizationScope.User),
         WebBrowsable(true),
         WebDisplayName("Relative path to XSL file (required)"),
         WebDescription("Relative path to XSL file for transform XML to contact card (for example: /TelvoZo/LorlatroContact.xsl)")]
        public string xsllink2
        {
            get { return _xsllink2; }
            set { _xsllink2 = value; }
        }

        [Personalizable(PersonalizationScope.User),
         WebBrowsable(true),
         WebDisplayName("Relative path to XSL file (required)"),
         WebDescription("Relative path to XSL file for transform XML to list of values (for example: /TelvoZo/LorlatroSelect.xsl)")]
        public string xsllink3
        {
            get { return _xsllink3; }
            set { _xsllink3 = value; }
        }

        [Personalizable(PersonalizationScope.User),
         WebBrowsable(true),
         WebDisplayName("Relative path to CSS file (required)"),
         WebDescription("Relative path to CSS file (for example: /TelvoZo/TelvoZo.css)")]
        public string csslink
        {
            get { return _csslink; }
            set { _csslink = value; }
        }

        //-----------------
		#endregion
		//-----------------

        //-----------------
        #region Functions
        //-----------------

        bool CheckProperties(out string result)
        {
            // Checks the settings in a fixed order and stops at the first problem, returning false
            // with a message for the user; an exception, such as one from MapPathSecure, is also
            // turned into a message.
            result = "";
            try
            {
                if (_qryfields.Length==0)
                { result = "Sorry, query fields is absent."; return false; }
                // Each comma list is split later without trimming, and the same no-space rule is
                // applied to the filter and the path.
                if (_qryfields.Contains(" "))
                { result = "Sorry, query fields contains a space. This is unacceptable."; return false; }

                if (_qryfilter.Length == 0)
                { result = "Sorry, query filter is absent."; return false; }
                if (_qryfilter.Contains(" "))
                { result = "Sorry, query filter contains a space. This is unacceptable."; return false; }

                if (_qrykeys.Length==0)
                { result = "Sorry, query keys is absent."; return false; }
                if (_qrykeys.Contains(" "))
                { result = "Sorry, query keys contains a space. This is unacceptable."; return false; }

                if (_qrypath.Length==0)
                { result = "Sorry, query path is absent."; return false; }
                if (_qrypath.Contains(" "))
                { result = "Sorry, query path contains a space. This is unacceptable."; return false; }

                // Only a name is required for the cache file, because UpdateXml creates it; the
                // stylesheets and the CSS file must already exist on disk.
                if (_xmllink.Length == 0)
                { result = "Sorry, xml file name is absent."; return false; }

                if (_xsllink.Length == 0)
                { result = "Sorry, xsl file name for transform to tree is absent."; return false; }
                if (!File.Exists(MapPathSecure(_xsllink)))
                { result = "Sorry, " + MapPathSecure(_xsllink) + " not found."; return false; }

                if (_xsllink2.Length == 0)
                { result = "Sorry, xsl file name for transform to contact is absent."; return false; }
                if (!File.Exists(MapPathSecure(_xsllink2)))
                { result = "Sorry, " + MapPathSecure(_xsllink2) + " not found."; return false; }

                if (_xsllink3.Length == 0)
                { result = "Sorry, xsl file name for transform to list is absent."; return false; }
                if (!File.Exists(MapPathSecure(_xsllink3)))
                { result = "Sorry, " + MapPathSecure(_xsllink3) + " not found."; return false; }

                if (_csslink.Length == 0)
                { result = "Sorry, css file name is absent."; return false; }
                if (!File.Exists(MapPathSecure(_csslink)))
                { result = "Sorry, " + MapPathSecure(_csslink) + " not found."; return false; }

            }
            catch (Exception e)
            { result = "CheckProperties failed with message: " + e.Message; return false; }

            return true;
        }

        bool TransformIt(out string result, XmlDocument doc, string xslpath, XsltArgumentList xslArg )
        {
            // The stylesheet is loaded with no resolver, so this DOM load does not fetch external
            // entities.
            XmlDocument xslDoc = new XmlDocument();
            xslDoc.XmlResolver = null;
            xslDoc.Load(xslpath); 

            XsltSettings xslSettings = new XsltSettings();
            // document() is allowed and embedded script blocks are not; the URL resolver, carrying
            // the default network credentials of the current security context, fetches resources
            // the stylesheet imports, includes or opens with document().
            xslSettings.EnableDocumentFunction = true;
            xslSettings.EnableScript = false;        
            XmlUrlResolver xmlUrlResolver = new XmlUrlResolver();
            xmlUrlResolver.Credentials = System.Net.CredentialCache.DefaultNetworkCredentials;            

            XslCompiledTransform xslt = new XslCompiledTransform();
            xslt.Load(new XmlNodeReader(xslDoc), xslSettings, xmlUrlResolver); 

            StringWriter resultWriter = new StringWriter();
            // Writes the transform output to a string; an error while loading or transforming
            // throws to the caller, and each caller catches it and turns it into a message, so the
            // true return only marks completion.
            xslt.Transform(new XmlNodeReader(doc), xslArg, resultWriter);

            result = resultWriter.ToString();
            resultWriter.Close();

            return true;
        }

        int IsFreshXml(ref XmlDocument doc, out string result)
        {
            // Returns 0 when the cache file is present and younger than the update period, 1 when
            // it is readable but stale, and 2 when it is missing or unreadable;
            // CreateChildControls refreshes on any non-zero code but only gives up on 2.
            result = "";
        
            if( File.Exists(MapPathSecure(_xmllink))==false )
            { result = "Sorry, file " + _xmllink + " is absent."; return 2; }

            try { doc.Load(MapPathSecure(_xmllink)); }
            catch(Exception e) 
            { result = "Load document '" + _xmllink + "' is failed with message: " + e.Message; return 2; }

            try
            {
                // Reads the DateTime attribute of the document's first child, the root element
                // UpdateXml writes; the stored "u" format value ends in Z, so parsing yields local
                // time that can be compared with DateTime.Now.
                DateTime dt = DateTime.Parse(doc.ChildNodes[0].Attributes["DateTime"].Value);
                TimeSpan ts = DateTime.Now - dt;
                // Example: with _updatehours 24 and a file written 30 hours ago, TotalHours is 30,
                // greater than 24, so the code is 1; at exactly 24 hours the file still counts as
                // fresh.
                if (ts.TotalHours > _updatehours) { result = "Time is up!"; return 1; }
            }
            catch(Exception e) 
            {
                result = "Sorry, reading data from " + _xmllink + " is failed with message: " + e.Message; 
                return 2; 
            }

            return 0;
        }

        bool UpdateXml(ref XmlDocument doc, out string result)
        {
            // Queries the directory and rewrites the cache file; each stage has its own try block
            // so the message names the stage that failed.
            result = "";

            DirectoryEntry cn;
            DirectorySearcher ds;

	        try 
	        {
                cn = new DirectoryEntry();
		        cn.Path = _qrypath;
		        cn.Username = _qrylogin;
		        cn.Password = _qrypass;
		        // Secure requests negotiated Windows authentication for the bind with the
		        // configured user name and password.
		        cn.AuthenticationType = AuthenticationTypes.Secure;
            } 
	        catch(Exception e) 
            {
                result = "Query path using is failed with error message: " + e.Message; 
                return false;
            }
                    
	        try 
	        {
                ds = new DirectorySearcher();                        
		        ds.SearchRoot = cn;
		        ds.Filter = _qryfilter;
            } 
	        catch(Exception e) 
            {
                result = "Query filter using is failed with error message: " + e.Message; 
                return false;
            }
                    
            string[] arrUserAttribs;
	        try 
	        {		
		        arrUserAttribs = _qryfields.Split(',');
		        // Only the listed attributes are loaded; arrUserAttribs is reused below to create
		        // the elements of each row, so every row follows the order of _qryfields.
		        ds.PropertiesToLoad.AddRange(arrUserAttribs);
            } 
	        catch(Exception e) 
            {
                result = "Query fields using is failed with error message: " + e.Message; 
                return false;
            }

            SearchResultCollection allUsers;
	        try 
	        {
		        // DirectoryEntry binds lazily, so a bad path, wrong credentials or a bad filter
		        // usually surface here rather than when the objects were set up.
		        allUsers = ds.FindAll();		
            } 
	        catch(Exception e) 
            {
                result = "Query is failed with error message: " + e.Message; 
                return false;
            }

            // Root element named by _appname, carrying a version and the UTC write time that
            // IsFreshXml and IsReadyXml read back.
            XmlNode lorlatroRnode = doc.CreateNode(XmlNodeType.Element, _appname, null);
            XmlAttribute ver = doc.CreateAttribute("Version"); ver.Value = "1.0"; lorlatroRnode.Attributes.Append(ver);
            XmlAttribute dtt = doc.CreateAttribute("DateTime"); dtt.Value = DateTime.Now.ToUniversalTime().ToString("u"); lorlatroRnode.Attributes.Append(dtt);

            // Records the query settings next to the rows in the file.
            XmlNode lorlatroFnode = doc.CreateNode(XmlNodeType.Element, "LorlatroQueryFields", null);
            lorlatroFnode.InnerText = _qryfields;
            lorlatroRnode.AppendChild(lorlatroFnode);
            lorlatroFnode = doc.CreateNode(XmlNodeType.Element, "LorlatroQueryFilter", null);
            lorlatroFnode.InnerText = _qryfilter;
            lorlatroRnode.AppendChild(lorlatroFnode);
            lorlatroFnode = doc.CreateNode(XmlNodeType.Element, "LorlatroQueryDomain", null);
            lorlatroFnode.InnerText = _qrypath;
            lorlatroRnode.AppendChild(lorlatroFnode);
            lorlatroFnode = doc.CreateNode(XmlNodeType.Element, "LorlatroQueryKeys", null);
            lorlatroFnode.InnerText = _qrykeys;
            lorlatroRnode.AppendChild(lorlatroFnode);
            
            XmlNode lorlatroROWSnode = doc.CreateNode(XmlNodeType.Element, "LorlatroRows", null);
	        try 
	        {
		        // sid numbers the rows from 0 in search order and becomes each row's id attribute.
		        int sid = 0;
                XmlAttribute id;
                XmlNode lorlatroROWnode;
		        foreach (SearchResult searchResult in allUsers)
		        {
			        // The values are read from the full directory object that GetDirectoryEntry
			        // opens, not from the properties held in the search result.
			        DirectoryEntry user = searchResult.GetDirectoryEntry();
                    lorlatroROWnode = doc.CreateNode(XmlNodeType.Element, "LorlatroRow", null);
                    id = doc.CreateAttribute("id"); id.Value = sid.ToString(); lorlatroROWnode.Attributes.Append(id);

			        for (int i=0; i < arrUserAttribs.Length; i++)
			        {
				        lorlatroFnode = doc.CreateNode(XmlNodeType.Element, arrUserAttribs[i], null);
				        PropertyValueCollection lorlatroArray = user.Properties[arrUserAttribs[i]];
				        // Only the first value of a multi-valued attribute is kept; an attribute
				        // the object lacks still yields an empty element, so every row has the
				        // same child elements.
				        if (lorlatroArray.Count>0)
				        {
                            lorlatroFnode.InnerText = lorlatroArray[0].ToString();
				        }
                        lorlatroROWnode.AppendChild(lorlatroFnode);
			        }
                    lorlatroROWSnode.AppendChild(lorlatroROWnode);
                    sid++;
		        }
            }
	        catch(Exception e) 
            {
                result = "Query result extracting is failed with error message: " + e.Message; 
                return false;
            }
            lorlatroRnode.AppendChild(lorlatroROWSnode);
            try 
            {
                // The document is cleared only now, after the new tree is complete, so a failure
                // above leaves both the existing file and the in-memory document unchanged.
                doc.RemoveAll();
                doc.AppendChild(lorlatroRnode);
                // Errors while saving, for example a missing folder or no write access, come back
                // as a message.
                doc.Save(MapPathSecure(_xmllink));
            }
            catch(Exception e) 
            {
                result = "Query append & save is failed with error message: " + e.Message; 
                return false;
            }

            return true;        
        }

        bool IsReadyXml(ref XmlDocument doc, out string result)
        { 
            // Loads the cache file again and returns its write time as status text, "Updated at"
            // followed by the local time; callbacks get their data this way, since they skip the
            // freshness check.
            result = "";
            try
            {
                doc.Load(MapPathSecure(_xmllink));
                DateTime dt = DateTime.Parse(doc.ChildNodes[0].Attributes["DateTime"].Value);
                result = "Updated at " + dt.ToString();
            }
            catch(Exception e) 
            {
                result = "Sorry, reading date from " + _xmllink + " is failed with message: " + e.Message; 
                return false; 
            }
            return true;
        }

        bool UpdateDropDownList(XmlDocument doc, ref DropDownList control, out string result)
        {
            // Transforms the cached data with the list stylesheet and binds the result to the
            // drop-down, whose items are read from the text and value attributes; an empty result
            // counts as a failure.
            result = "";

            string listString;
            bool rst;
            try
            {
                rst = TransformIt(out listString, doc, MapPathSecure(_xsllink3), null);
                if (rst==false)
                { result="XSL transform for DropDownList is failed."; return false; }
                if (listString.Length==0)
                { result="Result of XSL transform for DropDownList is empty."; return false; }
            }
            catch(Exception e)
            { result="XSL transform for DropDownList is failed: " + e.Message; return false; }

            try 
            {
                XmlDataSource xmlSource = new XmlDataSource();
                // Caching is off so each request binds the data it just transformed instead of a
                // cached copy.
                xmlSource.EnableCaching = false;
                xmlSource.Data = listString;
                control.DataSource = xmlSource;
                control.DataTextField = "text";
                control.DataValueField = "value";
                control.DataBind();
            }
            catch
            { result="Data bind for DropDownList is failed."; return false; }

            return true;
        }

        bool UpdateTreeView(XmlDocument doc, ref TreeView control, out string result)
        { 
            // Builds the tree from the tree stylesheet's output, with one data binding per level
            // named by the keys.
            result = "";

            string treeString;
            bool rst;
            try
            {
                XsltArgumentList xslArg = new XsltArgumentList();
                string[] fields = _qrykeys.Split(',');
                // Each key becomes a stylesheet parameter named by position: keys
                // title,department,name give param0=title, param1=department and param2=name.
                for(int j = 0; j < fields.Length; j++) { xslArg.AddParam("param" + j, String.Empty, fields[j]); }

                rst = TransformIt(out treeString, doc, MapPathSecure(_xsllink), xslArg);
                if (rst==false)
                { result="XSL transform for TreeView is failed."; return false; }
                if (treeString.Length==0)
                { result="Result of XSL transform for TreeView is empty."; return false; }
            }
            catch(Exception e)
            { result="XSL transform for TreeView is failed: " + e.Message; return false; }

            try 
            {
                XmlDataSource xmlSource = new XmlDataSource();
                xmlSource.EnableCaching = false;
                xmlSource.Data = treeString;
                control.DataSource = xmlSource;
                // The levels are the root element "nodes" followed by the keys; for
                // title,department,name that makes four bindings, where the first three only
                // expand on click and the last, name, is the leaf level that takes image, link and
                // tooltip attributes.
                string[] arrfields = ("nodes," + _qrykeys).Split(',');
                for (int i = 0; i < arrfields.Length; i++)
                {
                    TreeNodeBinding treeNodeBinding = new TreeNodeBinding();
                    if (i != arrfields.Length - 1) 
                    { 
                        treeNodeBinding.SelectAction = TreeNodeSelectAction.Expand; 
                    }
                    else 
                    { 
                        treeNodeBinding.ImageUrlField = "imageurl";
                        treeNodeBinding.ImageToolTipField = "imagetooltip";
                        treeNodeBinding.NavigateUrlField = "navigateurl";
                        treeNodeBinding.ToolTipField = "tooltip";
                    }
                    // DataMember must match the element names the stylesheet emits, and every
                    // level shows its text attribute.
                    treeNodeBinding.DataMember = arrfields[i];
                    treeNodeBinding.TextField = "text";
                    control.DataBindings.Add(treeNodeBinding);
                }
                control.DataBind();
                // Selects the root and then collapses the tree, leaving only the root and its
                // first child expanded; a tree with no root or with a root that has no children
                // throws here and is reported as a bind failure.
                control.Nodes[0].Select();
                control.Nodes[0].SelectAction = TreeNodeSelectAction.Expand;
                if(control.Nodes[0] != null) 
                { 
                    control.CollapseAll();
                    control.Nodes[0].Expand();
                    if (control.Nodes[0].ChildNodes[0] != null) control.Nodes[0].ChildNodes[0].Expand();
                }
            }
            catch
            { result="Data bind for TreeView is failed."; return false; }

            return true;
        }

        bool UpdateContact(XmlDocument doc, string arg, out string result)
        { 
            // Renders the card for key arg with the contact stylesheet, passing the key and the
            // current user's login name as parameters; on any failure _callres stays empty, so the
            // card cell or the callback reply is empty.
            result = "";

            _callres = "";
            string callString;
            try
            {
                XsltArgumentList xslArg = new XsltArgumentList();
                xslArg.AddParam("alxdcontactkey", String.Empty, arg);
                xslArg.AddParam("alxdusername", String.Empty, Context.User.Identity.Name);
                bool rst = TransformIt(out callString, doc, MapPathSecure(_xsllink2), xslArg);
                if (rst==false)
                { result="XSL transform for contact is failed."; return false; }
                if (callString.Length==0)
                { result="Result of XSL transform for contact is empty."; return false; }
                _callres = callString;
            }
            catch(Exception e)
            { result="XSL transform for contact is failed: " + e.Message; return false; }
            return true;
        }

        //-----------------
		#endregion
		//-----------------

        //-----------------
        #region Overrides
        //-----------------

		protected override void CreateChildControls()
        {
            // Builds the whole part; when a required step fails it shows only a label with the
            // message and returns, so no other child controls are created.
            bool rst;
            string result;
            rst = CheckProperties(out result);
            if(!rst)
            {
                    Label lorlatroLabel = new Label();
                    lorlatroLabel.Text = result;
                    Controls.Add(lorlatroLabel);
                    return;
            }

            // Adds the stylesheet link to the page head, which requires a page whose head runs at
            // the server.
            CssLink myCssLink = new CssLink();
            myCssLink.DefaultUrl = _csslink;
            Page.Header.Controls.Add(myCssLink);

            // The document is created fresh for each request, with external resolution off and
            // whitespace kept as loaded.
            _lorlatroXmlDoc = new XmlDocument();
            _lorlatroXmlDoc.XmlResolver = null;
            _lorlatroXmlDoc.PreserveWhitespace = true;
            
            // The cache is checked and refreshed only on full requests, so a callback never waits
            // on a directory query.
            if (Page.IsCallback == false) 
            {
                int rst2 = IsFreshXml(ref _lorlatroXmlDoc,  out result);                        
                if(rst2!=0)
                { 
                    rst = UpdateXml(ref _lorlatroXmlDoc, out result); 
                    // A stale file (code 1) whose refresh failed is still used; only when there is
                    // no usable file (code 2) and the refresh fails does the part stop with the
                    // message.
                    if (rst==false && rst2==2)
                    {        
                        Label lorlatroLabel = new Label();
                        lorlatroLabel.Text = result;
                        Controls.Add(lorlatroLabel);
                        return;
                    }
                }
            }

            // Reloads the file from disk in every case, including callbacks, and replaces result
            // with the status text shown at the bottom.
            rst = IsReadyXml(ref _lorlatroXmlDoc, out result);
            if (!rst)
            {
                    Label lorlatroLabel = new Label();
                    lorlatroLabel.Text = result;
                    Controls.Add(lorlatroLabel);
                    return;
            }

            // error holds the latest helper message and errors collects them joined by </br> for
            // the row under the status bar; a failed list, tree or card does not stop the rest of
            // the part.
            string error = "";
            string errors = "";

            lorlatroTb = new TextBox();
            lorlatroTb.CssClass = "telvozoSearch";
            lorlatroTb.AutoCompleteType = AutoCompleteType.LastName;
            // The extra id attributes are how the client script registered in OnLoad finds the
            // search box and the list.
            lorlatroTb.Attributes.Add("id", "alxdsearchcontrol");
            // Each key press runs the client search, which selects the first list entry containing
            // the typed text.
            lorlatroTb.Attributes.Add("onkeyup", "javascript:SearchMethod()");

            lorlatroDdl = new DropDownList();
            lorlatroDdl.CssClass = "telvozoSelect";
            lorlatroDdl.Attributes.Add("id", "alxdselectcontrol"); 
            // Choosing an entry sends its value to the server callback, which replies with the
            // matching contact card.
            lorlatroDdl.Attributes.Add("onchange", "javascript:InvokeMethod(this.options[this.selectedIndex].value,'')");
            lorlatroDdl.Attributes.Add("onclick", "javascript:InvokeMethod(this.options[this.selectedIndex].value,'')");
            
            rst = UpdateDropDownList(_lorlatroXmlDoc, ref lorlatroDdl, out error);
            if (!rst) errors = error;

            lorlatroTv = new TreeView();
            lorlatroTv.CssClass = "telvozoTreeView";
            lorlatroTv.EnableClientScript = true;
            rst = UpdateTreeView(_lorlatroXmlDoc, ref lorlatroTv, out error);
            if (!rst) errors = errors + "</br>" + error;
            
            lorlatroP = new Panel();
            lorlatroP.CssClass = "telvozoPanel";
            // The panel gives the tree a fixed pixel height from the per-user setting, with scroll
            // bars when the tree is taller.
            lorlatroP.Height = Unit.Pixel(_treeheight);
            lorlatroP.ScrollBars = ScrollBars.Auto;
            lorlatroP.Controls.Add(lorlatroTv);
            
            // The first card, for key "0", is rendered only on full requests; on callbacks
            // RaiseCallbackEvent fills _callres instead.
            if (Page!=null && Page.IsCallback==false)
            {
                rst = UpdateContact(_lorlatroXmlDoc, "0", out error);
                if (!rst) errors = errors + "</br>" + error;
            }

            TableRow lorlatroTr;
            TableCell lorlatroTc;

            // Tree block: a search row, a list row, then the scrolling tree panel spanning both
            // columns.
            Table lorlatroTableTree = new Table();
            lorlatroTableTree.CssClass = "telvozoWTree";
            lorlatroTr = new TableRow();
            lorlatroTc = new TableCell(); lorlatroTc.Text = _namesearch; lorlatroTr.Cells.Add(lorlatroTc);
            lorlatroTc = new TableCell(); lorlatroTc.HorizontalAlign = HorizontalAlign.Right;
            lorlatroTc.Controls.Add(lorlatroTb); lorlatroTr.Cells.Add(lorlatroTc);
            lorlatroTableTree.Rows.Add(lorlatroTr);
            lorlatroTr = new TableRow();
            lorlatroTc = new TableCell(); lorlatroTc.Text = _nameselect; lorlatroTr.Cells.Add(lorlatroTc);
            lorlatroTc = new TableCell(); lorlatroTc.HorizontalAlign = HorizontalAlign.Right;
            lorlatroTc.Controls.Add(lorlatroDdl); lorlatroTr.Cells.Add(lorlatroTc);

            lorlatroTableTree.Rows.Add(lorlatroTr);
            lorlatroTr = new TableRow();
            lorlatroTc = new TableCell();lorlatroTc.ColumnSpan = 2;
            lorlatroTc.Controls.Add(lorlatroP); lorlatroTr.Cells.Add(lorlatroTc);
            lorlatroTableTree.Rows.Add(lorlatroTr);

            Table lorlatroContact = new Table();
            lorlatroContact.CssClass = "telvozoWContact";
            lorlatroTr = new TableRow();
            // The id alxdinfo marks the element OnCallComplete fills with the returned card HTML.
            lorlatroTc = new TableCell(); lorlatroTc.Attributes.Add("id", "alxdinfo");
            lorlatroTc.Text = _callres; lorlatroTr.Cells.Add(lorlatroTc);
            lorlatroContact.Rows.Add(lorlatroTr);

            Table lorlatroTable = new Table();
            lorlatroTable.CellPadding = 0; lorlatroTable.CellSpacing = 0; lorlatroTable.Width = Unit.Percentage(100);
            // Side by side: tree, a 6 pixel spacer, then the card for Left2Right, with the two
            // blocks swapped for Right2Left.
            if (cntorient == contentorient.Left2Right || cntorient == contentorient.Right2Left)
            {
                lorlatroTr = new TableRow(); lorlatroTr.VerticalAlign = VerticalAlign.Top;
                
                lorlatroTc = new TableCell(); lorlatroTc.HorizontalAlign = HorizontalAlign.Left;
                if(cntorient == contentorient.Left2Right) 
                {lorlatroTc.Controls.Add(lorlatroTableTree);} else {lorlatroTc.Controls.Add(lorlatroContact);}
                lorlatroTr.Cells.Add(lorlatroTc);
                
                lorlatroTc = new TableCell(); lorlatroTc.Text = "&nbsp;"; lorlatroTc.Width = Unit.Pixel(6);
                lorlatroTr.Cells.Add(lorlatroTc);
                
                lorlatroTc = new TableCell(); lorlatroTc.HorizontalAlign = HorizontalAlign.Right;
                if (cntorient == contentorient.Left2Right) 
                { lorlatroTc.Controls.Add(lorlatroContact); } else { lorlatroTc.Controls.Add(lorlatroTableTree); }
                lorlatroTr.Cells.Add(lorlatroTc);
                
                lorlatroTable.Rows.Add(lorlatroTr);
            }
            
            // Stacked: tree, a 6 pixel spacer row, then the card for Top2Bottom, reversed for
            // Bottom2Top; these rows hold one cell each.
            if (cntorient == contentorient.Top2Bottom || cntorient == contentorient.Bottom2Top)
            {
                lorlatroTr = new TableRow(); lorlatroTr.VerticalAlign = VerticalAlign.Top;
                
                lorlatroTc = new TableCell(); lorlatroTc.HorizontalAlign = HorizontalAlign.Center;
                if(cntorient == contentorient.Top2Bottom) {lorlatroTc.Controls.Add(lorlatroTableTree);} else {lorlatroTc.Controls.Add(lorlatroContact);}
                lorlatroTr.Cells.Add(lorlatroTc);
                
                lorlatroTable.Rows.Add(lorlatroTr);

                lorlatroTr = new TableRow();
                
                lorlatroTc = new TableCell();
                lorlatroTc.Text = "&nbsp"; lorlatroTc.Height = Unit.Pixel(6);
                lorlatroTr.Cells.Add(lorlatroTc);                
                lorlatroTable.Rows.Add(lorlatroTr);
                
                lorlatroTr = new TableRow(); lorlatroTr.VerticalAlign = VerticalAlign.Top;
                
                lorlatroTc = new TableCell(); lorlatroTc.HorizontalAlign = HorizontalAlign.Center;
                if (cntorient == contentorient.Top2Bottom) { lorlatroTc.Controls.Add(lorlatroContact); } else { lorlatroTc.Controls.Add(lorlatroTableTree); }
                lorlatroTr.Cells.Add(lorlatroTc);
                
                lorlatroTable.Rows.Add(lorlatroTr);
            }

            if (result.Length==0) IsReadyXml(ref _lorlatroXmlDoc, out result);
            lorlatroTr = new TableRow(); 
            // ColumnSpan 3 matches the three cells of the side-by-side layout.
            lorlatroTc = new TableCell(); lorlatroTc.ColumnSpan = 3; lorlatroTc.CssClass = "telvozoStatusbar";
            lorlatroTc.Text = result;
            lorlatroTr.Cells.Add(lorlatroTc);
            lorlatroTable.Rows.Add(lorlatroTr);
            // The error row appears only when some helper failed; its text is written as HTML, so
            // the </br> separators break the lines.
            if(errors.Length!=0)
            {
                lorlatroTr = new TableRow(); 
                lorlatroTc = new TableCell(); lorlatroTc.ColumnSpan = 3; 
                lorlatroTc.Text = errors;
                lorlatroTr.Cells.Add(lorlatroTc);
                lorlatroTable.Rows.Add(lorlatroTr);
            }

            Controls.Add(lorlatroTable);
        }
		#endregion
		//-----------------

		//-------------------
        #region Event Handles
        //-------------------

        protected override void OnLoad(EventArgs e)
        { 
            // The callback script is registered only on full requests, since a callback reply does
            // not render page script.
            if (Page != null)
            {
                if (Page.IsCallback == false)
                {
                    ClientScriptManager cs = Page.ClientScript;
                    // GetCallbackEventReference yields the script call that sends argVal to this
                    // control's RaiseCallbackEvent and passes the reply to OnCallComplete; the
                    // last argument makes the call asynchronous.
                    string cbref = cs.GetCallbackEventReference(this, "argVal", "OnCallComplete", "ctxVal", true);
                    // SearchMethod compares case-insensitively with String.search, which reads the
                    // typed text as a regular expression, and sends the first match to the server;
                    // OnCallComplete replaces the content of the alxdinfo cell with the returned
                    // HTML.
                    string cbscript = "\r\n" + @"                
                function InvokeMethod(argVal, ctxVal)
                {" + cbref + @"};

                function SearchMethod()
                {
                  var oSearch = document.getElementById('alxdsearchcontrol');
                  var oSelect = document.getElementById('alxdselectcontrol');
                  var txtlen = oSearch.value.length;
                  if (txtlen > 0)
                  {     
                    var cnt = oSelect.options.length;               
                    for (var i = 0; i < cnt; i++)
                    {
                       if (oSelect.options[i].text.toUpperCase().search(oSearch.value.toUpperCase()) >= 0)
                       {
                         oSelect.selectedIndex = i;
                         InvokeMethod(oSelect.options[oSelect.selectedIndex].value, '')
                         break;
                       }
                    }
                  }
                };

                function OnCallComplete(result, context)
                { alxdinfo.innerText = ''; alxdinfo.insertAdjacentHTML('beforeEnd', result); };
                ";
                    // Registered under a fixed key for this type, so two instances of the part on
                    // one page share a single script block.
                    cs.RegisterClientScriptBlock(this.GetType(), "CallBackScript", cbscript, true);
                }
            }
            base.OnLoad(e);            
        }

        /// <summary>
        /// Called by ASP.NET after RaiseCallbackEvent; returns the card HTML that call left in
        /// _callres, or an empty string if it failed.
        /// </summary>
        public string GetCallbackResult()
        {
            return _callres;
        }

        /// <summary>
        /// eventArgument is the value of the chosen list entry; the message is discarded, so a
        /// failure shows as an empty card, and the call relies on CreateChildControls having loaded
        /// _lorlatroXmlDoc earlier in the same request.
        /// </summary>
        public void RaiseCallbackEvent(string eventArgument)
        {
            string result;
            UpdateContact(_lorlatroXmlDoc, eventArgument, out result);
        }

		protected override void OnPreRender(EventArgs e)
		{
			base.OnPreRender(e);
		}
		
		protected override void Render(HtmlTextWriter writer)
		{
			base.Render(writer);
		}
		#endregion
		//---------------
	}
}
