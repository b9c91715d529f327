using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Security.Cryptography;
using Microsoft.Win32;
using System.Globalization;
using System.Security;

namespace AlveZa
{
    public class License
    {

        #region license owner
        public class LicenseOwner
        {
            /// <summary>
            /// Company Name of the partner
            /// </summary>
            private string _Name;
            /// <summary>
            /// Company Name of the partner
            /// </summary>
            public string Name
            {
                get { return _Name; }
                set { _Name = value; }
            }

            /// <summary>
            /// Address of the partner
            /// </summary>
            private string _Address1;
            /// <summary>
            /// Address of the partner
            /// </summary>
            public string Address1
            {
                get { return _Address1; }
                set { _Address1 = value; }
            }

            /// <summary>
            /// Address of the partner
            /// </summary>
            private string _Address2;
            /// <summary>
            /// Address of the partner
            /// </summary>
            public string Address2
            {
                get { return _Address2; }
                set { _Address2 = value; }
            }

            /// <summary>
            /// Zip code of the partner
            /// </summary>
            private string _Zip;
            /// <summary>
            /// Zip code of the partner
            /// </summary>
            public string Zip
            {
                get { return _Zip; }
                set { _Zip = value; }
            }

            /// <summary>
            /// Partner's city
            /// </summary>
            private string _City;
            /// <summary>
            /// Partner's city
            /// </summary>
            public string City
            {
                get { return _City; }
                set { _City = value; }
            }

            private string _State;
            public string State
            {
                get { return _State; } 
                set { _State = value; }
            }


            /// <summary>
            /// ISO country code of the partner
            /// </summary>
            private string _Country;
            /// <summary>
            /// ISO country code of the partner
            /// </summary>
            public string Country
            {
                get { return _Country; }
                set { _Country = value; }
            }

            public string CountryName 
            {
                get 
                {
                    string retValue = string.Empty;

                    try
                    {
                        // RegionInfo throws for an unknown or null code. The raw Country value is
                        // then returned instead, so this getter itself does not throw.
                        retValue = new RegionInfo(Country).EnglishName ;
                    }
                    catch
                    {
                        retValue = Country;
                    }
                    return retValue;
                }
            }




        }
        #endregion

        #region license product
        public class LicenseProduct
        {
            /// <summary>
            /// Gets or sets the unique identifier of the product in the ALVEZA product catalog
            /// </summary>
            private string _Id;
            /// <summary>
            /// Gets or sets the unique identifier of the product in the ALVEZA product catalog
            /// </summary>
            public string Id
            {
                get { return _Id; }
                set { _Id = value; }
            }

            /// <summary>
            /// Gets or sets the name of the product from the ALVEZA product catalog
            /// </summary>
            private string _Name;
            /// <summary>
            /// Gets or sets the name of the product from the ALVEZA product catalog
            /// </summary>
            public string Name
            {
                get { return _Name; }
                set { _Name = value; }
            }

            /// <summary>
            /// Gets or sets the minimum version of the ALVEZA product this license has been provided for
            /// </summary>
            private string _MinVersion;
            /// <summary>
            /// Gets or sets the minimum version of the ALVEZA product this license has been provided for
            /// </summary>
            public string MinVersion
            {
                get { return _MinVersion; }
                set { _MinVersion = value; }
            }

            /// <summary>
            /// Gets or sets the maximum version of the ALVEZA product this license has been provided for
            /// </summary>
            private string _MaxVersion;
            /// <summary>
            /// Gets or sets the maximum version of the ALVEZA product this license has been provided for
            /// </summary>
            public string MaxVersion
            {
                get { return _MaxVersion; }
                set { _MaxVersion = value; }
            }

            /// <summary>
            /// Gets or sets the edition of the product this license is for
            /// </summary>
            private string _Edition;
            /// <summary>
            /// Gets or sets the edition of the product this license is for
            /// </summary>
            public string Edition
            {
                get { return _Edition; }
                set { _Edition = value; }
            }

            /// <summary>
            /// Gets or sets the Navision license file filter
            /// </summary>
            private string _NavLicenseFilter;
            /// <summary>
            /// Gets or sets the Navision license file filter
            /// </summary>
            public string NavLicenseFilter
            {
                get { return _NavLicenseFilter; }
                set { _NavLicenseFilter = value; }
            }

            /// <summary>
            /// Gets or sets the Navision object id filter
            /// </summary>
            private string _ObjectIdFilter;
            /// <summary>
            /// Gets or sets the Navision object id filter
            /// </summary>
            public string ObjectIdFilter
            {
                get { return _ObjectIdFilter; }
                set { _ObjectIdFilter = value; }
            }

            /// <summary>
            /// Gets or sets the maximum number of users in the Navision license
            /// </summary>
            private int _Users;
            /// <summary>
            /// Gets or sets the maximum number of users in the Navision license
            /// </summary>
            public int Users
            {
                get { return _Users; }
                set { _Users = value; }
            }

            /// <summary>
            /// Indicates whether conversion support is enabled in the Navision license
            /// </summary>
            private bool _ClassicConversion;
            /// <summary>
            /// Indicates whether conversion support is enabled in the Navision license
            /// </summary>
            public bool ClassicConversion
            {
                get { return _ClassicConversion; }
                set { _ClassicConversion = value; }
            }
        }
        #endregion

        #region licne origin
        public class LicenseOrigin
        {
            public LicenseOrigin()
            {
            }

            /// <summary>
            /// Gets or sets the issuer of this license
            /// </summary>
            private string _Issuer;
            /// <summary>
            /// Gets or sets the issuer of this license
            /// </summary>
            public string Issuer
            {
                get { return _Issuer; }
                set { _Issuer = value; }
            }

            /// <summary>
            /// Gets or sets the creation date and time of the license
            /// </summary>
            public DateTime Created = DateTime.MinValue;

            /// <summary>
            /// Gets or sets the CodeBase entry of the licence
            /// </summary>
            private string _CodeBase;
            /// <summary>
            /// Gets or sets the CodeBase entry of the licence
            /// </summary>
            public string CodeBase
            {
                get { return _CodeBase; }
                set { _CodeBase = value; }
            }

            /// <summary>
            /// Gets or sets the generation of the licensing client
            /// </summary>
            private int _LicenseGeneration;
            /// <summary>
            /// Gets or sets the generation of the licensing client
            /// </summary>
            public int LicenseGeneration
            {
                get { return _LicenseGeneration; }
                set { _LicenseGeneration = value; }
            }
           }
        #endregion

        /// <summary>
        /// This constructor replaces the Origin, Owner and Product objects already created by the
        /// field initializers with new empty ones.
        /// </summary>
        public License()
        {
            Origin = new LicenseOrigin();
            Owner = new LicenseOwner();
            Product = new LicenseProduct();
        }

        /// <summary>
        /// Creates a license from its XML representation
        /// </summary>
        /// <param name="xml">The license document</param>
        public License(string xml)
        {
            // Every element read with SelectSingleNode(...).InnerText is required, and a missing
            // one throws a NullReferenceException. Only the date, users, classicConversion and
            // licenseGeneration elements may be absent. UpgradeCode and Signature are not read
            // from the document.
            XmlDocument xmlMessage = new XmlDocument();
            xmlMessage.LoadXml(xml);

            // Owner, Product and Origin are filled in place and are not replaced. They come from
            // the field initializers, which run before this constructor body.
            XmlNode content = xmlMessage.SelectSingleNode("/message/content");
            Id = content.SelectSingleNode("id").InnerText;
            Number = content.SelectSingleNode("number").InnerText;
            Licensee = content.SelectSingleNode("licensee").InnerText;
            Version = content.SelectSingleNode("version").InnerText;
            // The current ValidFrom and ValidTo, which are DateTime.MinValue at this point, serve
            // as defaults, meaning no start date and no end date.
            ValidFrom = ReadValue(content, "validFrom", ValidFrom);
            ValidTo = ReadValue(content, "validTo", ValidTo);

            XmlNode owner = content.SelectSingleNode("owner");
            Owner.Name = owner.SelectSingleNode("name").InnerText;
            Owner.Address1 = owner.SelectSingleNode("address1").InnerText;
            Owner.Address2 = owner.SelectSingleNode("address2").InnerText;
            Owner.Zip = owner.SelectSingleNode("zip").InnerText;
            Owner.City = owner.SelectSingleNode("city").InnerText;
            Owner.State = owner.SelectSingleNode("state").InnerText;
            Owner.Country = owner.SelectSingleNode("country").InnerText;

            XmlNode product = content.SelectSingleNode("product");
            Product.Id = product.SelectSingleNode("id").InnerText;
            Product.Name = product.SelectSingleNode("name").InnerText;
            Product.MinVersion = product.SelectSingleNode("minVersion").InnerText;
            Product.MaxVersion = product.SelectSingleNode("maxVersion").InnerText;
            Product.Edition = product.SelectSingleNode("edition").InnerText;
            Product.NavLicenseFilter = product.SelectSingleNode("navLicenseFilter").InnerText;
            Product.ObjectIdFilter = product.SelectSingleNode("objectIdFilter").InnerText;
            // A missing or non-numeric users element gives 0, and FindValidLicense treats 0 as no
            // user limit.
            Product.Users = ReadValue(product, "users", 0);
            Product.ClassicConversion = ReadValue(product, "classicConversion", 1) == 1;

            XmlNode origin = content.SelectSingleNode("origin");
            Origin.Issuer = origin.SelectSingleNode("issuer").InnerText;
            Origin.Created = ReadValue(origin, "created", DateTime.MinValue);
            Origin.CodeBase = origin.SelectSingleNode("codeBase").InnerText;
            // This is read through the int overload, so anything other than plain digits gives 0.
            Origin.LicenseGeneration = ReadValue(origin, "licenseGeneration", 0);
        }

        private object ReadValue(XmlNode parent, string path, object defaultValue)
        {
            object retValue = defaultValue;
            XmlNode node = parent.SelectSingleNode(path);
            if (node != null)
            {
                // An existing node returns its text even when that text is empty, and the typed
                // overloads then treat empty as unparsable.
                return node.InnerText;
            }
            return retValue;
        }

        private int ReadValue(XmlNode parent, string path, int defaultValue)
        {
            int retValue;
            // NumberStyles.None accepts plain digits only, so a sign, spaces or a decimal point
            // fail and give the default. For example, "-1" or " 5" read as the default. A missing
            // node yields an empty string, which also falls back to the default.
            if (!int.TryParse((string)ReadValue(parent, path, (object)string.Empty), NumberStyles.None, CultureInfo.InvariantCulture, out retValue))
            {
                retValue = defaultValue;
            }
            return retValue;
        }

        private DateTime ReadValue(XmlNode parent, string path, DateTime defaultValue)
        {
            DateTime retValue;
            // Parsing uses the invariant culture. A missing node, an empty text or unparsable text
            // returns the default. FormatDateTime writes an empty string for DateTime.MinValue, so
            // that value reads back as the default.
            if (!DateTime.TryParse((string)ReadValue(parent, path, (object)string.Empty), CultureInfo.InvariantCulture, DateTimeStyles.None, out retValue))
            {
                retValue = defaultValue;
            }
            return retValue;
        }

        /// <summary>
        /// Gets or sets the identifier of the license - unique  for the precise license file
        /// </summary>
        private string _Number;
        /// <summary>
        /// Gets or sets the identifier of the license - unique  for the precise license file
        /// </summary>
        public string Number
        {
            get { return _Number; }
            set { _Number = value; }
        }

        /// <summary>
        /// Gets or sets the unique identifier of the license
        /// </summary>
        private string _Id;
        /// <summary>
        /// Gets or sets the unique identifier of the license
        /// </summary>
        public string Id
        {
            get { return _Id; }
            set { _Id = value; }
        }

        /// <summary>
        /// Gets or sets the upgradecode of the ALVEZA product
        /// </summary>
        private string _UpgradeCode;
        /// <summary>
        /// Gets or sets the upgradecode of the ALVEZA product
        /// </summary>
        public string UpgradeCode
        {
            get { return _UpgradeCode; }
            set { _UpgradeCode = value; }
        }

        /// <summary>
        /// Gets or sets the version of the license declaration format
        /// </summary>
        private string _Version;
        /// <summary>
        /// Gets or sets the version of the license declaration format
        /// </summary>
        public string Version
        {
            get { return _Version; }
            set { _Version = value; }
        }

        /// <summary>
        /// Gets or sets the date and time when the license can be accepted as valid
        /// </summary>
        private DateTime _ValidFrom = DateTime.MinValue;
        /// <summary>
        /// Gets or sets the date and time when the license can be accepted as valid
        /// </summary>
        public DateTime ValidFrom
        {
            get { return _ValidFrom; }
            set { _ValidFrom = value; }
        }

        /// <summary>
        /// Gets or sets the date and time when the license looses validity
        /// </summary>
        private DateTime _ValidTo = DateTime.MinValue;
        /// <summary>
        /// Gets or sets the date and time when the license looses validity
        /// </summary>
        public DateTime ValidTo
        {
            get { return _ValidTo; }
            set { _ValidTo = value; }
        }

        /// <summary>
        /// This property is set-only. Null or empty text clears the end date to DateTime.MinValue.
        /// Any other text goes through DateTime.Parse with the current culture and throws
        /// FormatException when it cannot be parsed.
        /// </summary>
        public string ValidToString
        {
            set
            {
                if(string.IsNullOrEmpty(value))
                {
                    ValidTo = DateTime.MinValue;
                }
                else
                {
                    ValidTo = DateTime.Parse(value);
                }
            }
        }

        /// <summary>
        /// Gets or sets a descriptive name of the organization this license is valid for
        /// </summary>
        private string _Licensee;
        /// <summary>
        /// Gets or sets a descriptive name of the organization this license is valid for
        /// </summary>
        public string Licensee
        {
            get { return _Licensee; }
            set { _Licensee = value; }
        }

        /// <summary>
        /// Gets or sets the product info
        /// </summary>
        private LicenseProduct _Product = new LicenseProduct();
        /// <summary>
        /// Gets or sets the product info
        /// </summary>
        public LicenseProduct Product
        {
            get { return _Product; }
            set { _Product = value; }
        }

        /// <summary>
        /// Gets or sets the license owner info
        /// </summary>
        private LicenseOwner _Owner = new LicenseOwner();
        /// <summary>
        /// Gets or sets the license owner info
        /// </summary>
        public LicenseOwner Owner
        {
            get { return _Owner; }
            set { _Owner = value; }
        }

        /// <summary>
        /// Gets or sets the license origin information
        /// </summary>
        private LicenseOrigin _Origin = new LicenseOrigin();
        /// <summary>
        /// Gets or sets the license origin information
        /// </summary>
        public LicenseOrigin Origin
        {
            get { return _Origin; }
            set { _Origin = value; }
        }

        /// <summary>
        /// Gets the text used as comments for the installation packages built on top of this license
        /// </summary>
        public string MsiComments
        {
            get 
            {
                // The string is built as Licensee, then the parts that are present, each joined
                // with " - ". For example, Licensee "X", filter "F", a set ValidTo, 5 users and
                // conversion give "X - F - <yyyy-MM-dd> - 5 users - conversion". With 1 user the
                // text reads "1 user".
                string retValue = Licensee;

                if (!string.IsNullOrEmpty(Product.NavLicenseFilter))
                {
                    retValue += string.Format(" - {0}", Product.NavLicenseFilter);
                }

                // DateTime.MinValue stands for no end date and is left out.
                if (this.ValidTo != DateTime.MinValue)
                { 
                    retValue += string.Format(" - {0}", ValidTo.ToString("yyyy-MM-dd"));
                }

                // Zero users stands for no limit and is left out.
                if (Product.Users != 0)
                { 
                    retValue += " - " + Product.Users + " " + (Product.Users == 1 ? "user" : "users");
                }

                if (Product.ClassicConversion)
                { 
                    retValue += " - conversion";
                }

                return retValue;
            }
        }

        /// <summary>
        /// Gets or sets the signature for this license
        /// </summary>
        private string _Signature;
        /// <summary>
        /// Gets or sets the signature for this license
        /// </summary>
        public string Signature
        {
            get { return _Signature; }
            set { _Signature = value; }
        }

        /// <summary>
        /// Gets the license as an indented XML string
        /// </summary>
        public string XmlString
        {
            get
            { 
                // indent to make it pretty
                StringBuilder resultBuilder = new StringBuilder();

                // The output uses two-space indentation and CRLF line ends.
                // NewLineHandling.Replace also turns line breaks inside element text into CRLF.
                XmlWriterSettings settings = new XmlWriterSettings()
                {
                    Indent = true,
                    IndentChars = "  ",
                    NewLineChars = "\r\n",
                    NewLineHandling = NewLineHandling.Replace
                };

                // and save it as string
                using (XmlWriter writer = XmlWriter.Create(resultBuilder, settings))                
                { 
                    XmlDocument.Save(writer); 
                }

                return resultBuilder.ToString();
            }
        }


        /// <summary>
        /// Gets the license as an XML document
        /// </summary>
        public XmlDocument XmlDocument
        {
            // A new document is built on every call. The element order under content is what
            // IsValid hashes through InnerXml, so adding, removing or reordering elements changes
            // the hash of a rebuilt document.
            get
            { 
                XmlDocument xmlMessage = new XmlDocument();            

                // create a message content
                XmlNode message = xmlMessage.AppendChild(xmlMessage.CreateElement("message"));
                XmlNode content = message.AppendChild(xmlMessage.CreateElement("content"));
                
                XmlNode node = content.AppendChild(xmlMessage.CreateElement("id"));
                node.InnerText = this.Id;

                node = content.AppendChild(xmlMessage.CreateElement("number"));
                node.InnerText = this.Number;

                node = content.AppendChild(xmlMessage.CreateElement("licensee"));
                node.InnerText = Licensee;

                node = content.AppendChild(xmlMessage.CreateElement("version"));
                node.InnerText = Version;

                node = content.AppendChild(xmlMessage.CreateElement("validFrom"));
                node.InnerText = License.FormatDateTime(this.ValidFrom);

                node = content.AppendChild(xmlMessage.CreateElement("validTo"));
                node.InnerText = License.FormatDateTime(this.ValidTo);

                XmlNode owner = content.AppendChild(xmlMessage.CreateElement("owner"));

                node = owner.AppendChild(xmlMessage.CreateElement("name"));
                node.InnerText = this.Owner.Name;

                node = owner.AppendChild(xmlMessage.CreateElement("address1"));
                node.InnerText = this.Owner.Address1;

                node = owner.AppendChild(xmlMessage.CreateElement("address2"));
                node.InnerText = this.Owner.Address2;

                node = owner.AppendChild(xmlMessage.CreateElement("zip"));
                node.InnerText = this.Owner.Zip;

                node = owner.AppendChild(xmlMessage.CreateElement("city"));
                node.InnerText = this.Owner.City;

                node = owner.AppendChild(xmlMessage.CreateElement("state"));
                node.InnerText = this.Owner.State;

                node = owner.AppendChild(xmlMessage.CreateElement("country"));
                node.InnerText = this.Owner.Country;

                XmlNode product = content.AppendChild(xmlMessage.CreateElement("product"));
                node = product.AppendChild(xmlMessage.CreateElement("id"));
                node.InnerText = this.Product.Id;

                node = product.AppendChild(xmlMessage.CreateElement("name"));
                node.InnerText = this.Product.Name;

                node = product.AppendChild(xmlMessage.CreateElement("minVersion"));
                node.InnerText = this.Product.MinVersion;

                node = product.AppendChild(xmlMessage.CreateElement("maxVersion"));
                node.InnerText = this.Product.MaxVersion;

                node = product.AppendChild(xmlMessage.CreateElement("edition"));
                node.InnerText = this.Product.Edition;

                node = product.AppendChild(xmlMessage.CreateElement("navLicenseFilter"));
                node.InnerText = this.Product.NavLicenseFilter;

                node = product.AppendChild(xmlMessage.CreateElement("objectIdFilter"));
                node.InnerText = this.Product.ObjectIdFilter;

                node = product.AppendChild(xmlMessage.CreateElement("users"));
                node.InnerText = this.Product.Users.ToString(CultureInfo.InvariantCulture);

                node = product.AppendChild(xmlMessage.CreateElement("classicConversion"));
                node.InnerText = Product.ClassicConversion ? "true" : "false";

                XmlNode origin = content.AppendChild(xmlMessage.CreateElement("origin"));
                node = origin.AppendChild(xmlMessage.CreateElement("issuer"));
                node.InnerText = this.Origin.Issuer;

                node = origin.AppendChild(xmlMessage.CreateElement("created"));
                node.InnerText = License.FormatDateTime(this.Origin.Created);

                node = origin.AppendChild(xmlMessage.CreateElement("codeBase"));
                node.InnerText = this.Origin.CodeBase;

                node = origin.AppendChild(xmlMessage.CreateElement("licenseGeneration"));
                node.InnerText = this.Origin.LicenseGeneration.ToString(CultureInfo.InvariantCulture);
               
                // the signature
                node = message.AppendChild(xmlMessage.CreateElement("signature"));
                node.InnerText = Signature;

                return xmlMessage; 
            }
        }

        /// <summary>
        /// This splits the text into chunks of at most 70 characters, each ending with
        /// Environment.NewLine. For example, 150 characters give lines of 70, 70 and 10. Null or
        /// empty input gives an empty string rather than a single line break.
        /// </summary>
        public static string Wrap(string s)
        {
            if (string.IsNullOrEmpty(s))
            {
                return string.Empty;
            }


            int _NoChars = 70;
            StringBuilder sb = new StringBuilder();

            string ss = s;
            while (ss.Length > 0)
            {
                string part = ss.Substring(0, System.Math.Min(ss.Length, _NoChars));
                ss = ss.Substring(part.Length);
                sb.AppendLine(part);
            }

            return sb.ToString();
        } // Wrap

        #region utility functions
        /// <summary>
        /// DateTime.MinValue is written as an empty string, and any time of day is dropped. For
        /// example, a ValidTo of 14:30 on some day is stored as that day only and reads back as
        /// midnight.
        /// </summary>
        private static string FormatDateTime(DateTime dt)
        {
            string retValue = string.Empty;            
            if(dt > DateTime.MinValue)
            { 
                retValue = dt.ToString("yyyy-MM-dd");
            }
            return retValue;
        }
        #endregion

        /// <summary>
        /// Determines if the Xml input consitutes a valid license format
        /// </summary>
        /// <param name="xml">The input to analyze</param>
        /// <returns>True if the Xml is a valid license</returns>
        public static bool IsValid(string xml)
        {
            XmlDocument xmlMessage = new XmlDocument();            
            xmlMessage.LoadXml(xml);            

            // The first byte of the decoded signature is an offset, and the 20-byte SHA-1 hash is
            // stored at that offset. The decoded signature must hold at least offset + 20 bytes,
            // or Array.Copy throws. A missing /message/signature node throws a
            // NullReferenceException, and malformed XML makes LoadXml throw, so this method throws
            // on those inputs rather than returning false.
            byte[] fullSignature = Convert.FromBase64String( xmlMessage.SelectSingleNode("/message/signature").InnerText);
            int signatureOffset = (int)fullSignature[0];

            byte[] signature = new byte[20];
            Array.Copy(fullSignature, signatureOffset, signature, 0, 20);

            XmlNode content = xmlMessage.SelectSingleNode("/message/content");

            // The same offset, turned into a single char, is put in front of the content's inner
            // XML before hashing. For example, offset 5 prefixes U+0005, which is one UTF-8 byte.
            // Offsets of 128 and above encode to two UTF-8 bytes. The hash covers content.InnerXml
            // as re-serialized after loading, so any change to element names, order or text inside
            // content changes the result.
            byte[] contentData = Encoding.UTF8.GetBytes( Convert.ToChar(signatureOffset).ToString() + content.InnerXml );
            byte[] contentHash = SHA1.Create().ComputeHash(contentData);
            
            bool verified = true;
            // All 20 bytes are compared. Once one byte differs, verified stays false.
            for (int i = 0; i < 20; i++)
            {
                verified = verified && (signature[i] == contentHash[i]);
            }
            
            return verified;
        }

        public string RenderAsText()
        {
            var sb = new StringBuilder();

            sb.AppendLine(string.Format("ALVEZA License: {0}", Number));
            // Created is printed even when it was never set, which shows the DateTime.MinValue
            // date.
            sb.AppendLine(string.Format("Create date    : {0}", this.Origin.Created.ToString("yyyy-MM-dd")));
            sb.AppendLine(string.Format("Product        : {0}", this.Product.Name));
            sb.AppendLine(string.Format("Licensee       : {0}", Licensee));

            sb.AppendLine();
            sb.AppendLine(Product.Name);

            if (ValidFrom != DateTime.MinValue)
            { 
                // Unlike the other dates in this class, the start and end dates use the default
                // DateTime format of the current culture, including the time.
                sb.AppendLine(string.Format("Start date     : {0}", this.ValidFrom));
            }

            if (ValidTo != DateTime.MinValue)
            {
                sb.AppendLine(string.Format("End date       : {0}", this.ValidTo));
            }

            if (!string.IsNullOrWhiteSpace(this.Product.NavLicenseFilter))
            {
                sb.AppendLine(string.Format("License filter : {0}", this.Product.NavLicenseFilter));
            }

            if (!string.IsNullOrWhiteSpace(this.Product.ObjectIdFilter))
            {
                sb.AppendLine(string.Format("Allowed objects: {0}", this.Product.ObjectIdFilter));
            }

            sb.AppendLine();
            sb.AppendLine("Licensee");


            if (!string.IsNullOrWhiteSpace(Owner.Name))
                { sb.AppendLine(this.Owner.Name); }

            if (!string.IsNullOrWhiteSpace(Owner.Address1))
                { sb.AppendLine(this.Owner.Address1); }

            if (!string.IsNullOrWhiteSpace(Owner.Address2))
                { sb.AppendLine(this.Owner.Address2); }

            if (!string.IsNullOrWhiteSpace(Owner.Zip))
                { sb.AppendLine(this.Owner.Zip); }

            if (!string.IsNullOrWhiteSpace(Owner.City))
                { sb.AppendLine(this.Owner.City); }

            if (!string.IsNullOrWhiteSpace(Owner.State))
                { sb.AppendLine(this.Owner.State); }

            // CountryName is used here so a known ISO code prints as the English country name, and
            // an unknown code prints as given.
            if (!string.IsNullOrWhiteSpace(Owner.CountryName))
                { sb.AppendLine(this.Owner.CountryName); }
        
            return sb.ToString();
        }

        public string RenderAsHtml()
        {
            // Only Environment.NewLine sequences get a line break tag. Line breaks inside field
            // values that use another newline form stay as they are.
            return RenderAsText().Replace(Environment.NewLine, "<br/>" + Environment.NewLine);
        }

        /// <summary>
        /// Finds a valid product license in the registry
        /// </summary>
        /// <param name="navLicense">The license filter by which the license becomes activated</param>
        /// <param name="objectId">NAV object id used to be assigned the license. Used to negotiate object id filters</param>
        /// <param name="userCount">Total number of users in the installation</param>
        /// <param name="classicConversion">Indicates whether current application supports classic conversion</param>
        /// <returns>Returns the license if found, otherwise null</returns>
        public static License FindValidLicense(string navLicense, string objectId, int userCount, bool classicConversion, DateTime buildtime, string blacklist, out string log)
        {
            License retValue = null;
            StringBuilder sb = new StringBuilder();

            // The word "not" is printed only when conversion support is false. When it is true,
            // the slot is left empty.
            sb.AppendLine(string.Format("NAV license filter: {0} Object id {1} User count {2} Conversion support {3}", navLicense, objectId, userCount, classicConversion ? string.Empty : "not"));


            // try loading the licenses from registry
            using (RegistryKey regkey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32).OpenSubKey(@"SOFTWARE\navsik", false))
            {
                if (regkey == null)
                {
                    sb.AppendLine(@"License registry HKEY_LOCAL_MACHINE\SOFTWARE\navsik empty. License search ends here with no license");
                }
                else
                { 

                    // Values are tried in the order GetValueNames returns them. The first license
                    // that passes every check is returned, and the rest are not examined. Every
                    // rejection adds one log line naming the registry value.
                    foreach (string valueName in regkey.GetValueNames())
                    {
                        string valueData = regkey.GetValue(valueName, string.Empty).ToString();
                        
                        // The signature is checked before the value is parsed into a License. A
                        // value whose XML is malformed, or whose signature layout is too short,
                        // throws out of IsValid and ends the whole search with an exception.
                        if (!License.IsValid(valueData))
                        {
                            sb.AppendLine(string.Format("License {0} not validated", valueName));
                            continue;
                        }

                        License license = new License(valueData);

                        // The filter must match exactly, with an ordinal and case-sensitive
                        // comparison.
                        if (license.Product.NavLicenseFilter != navLicense)
                        {
                            sb.AppendLine(string.Format("License {0} license filter not equal to requested", valueName));
                            continue;
                        }


                        if (license.ValidFrom > DateTime.Now)
                        {
                            sb.AppendLine(string.Format("License {0} not valid yet. Start date: {1}", valueName, license.ValidFrom.ToString("yyyy-MM-dd")));
                            continue;
                        }

                        // A ValidTo of DateTime.MinValue means no end date, so that license never
                        // expires here.
                        if (license.ValidTo < DateTime.Now && license.ValidTo != DateTime.MinValue)
                        {
                            sb.AppendLine(string.Format("License {0} expired. Expiration date: {1}", valueName, license.ValidTo.ToString("yyyy-MM-dd")));
                            continue;
                        }

                        // An empty ObjectIdFilter skips the object id check, so the license
                        // applies to every object.
                        if (license.Product.ObjectIdFilter != string.Empty && !license.Product.ObjectIdFilter.InRange(objectId))
                        {
                            sb.AppendLine(string.Format("License {0} filters out objectId {1}. Filters applied are {2}", valueName, objectId, license.Product.ObjectIdFilter));
                            continue;
                        }

                        // Users == 0 means no user limit. Otherwise the installation's user count
                        // may equal the limit but not exceed it.
                        if (license.Product.Users != 0 && license.Product.Users < userCount)
                        {
                            sb.AppendLine(string.Format("License {0} allowed {1} users - actual {2} users", valueName, license.Product.Users, userCount));
                            continue;
                        }

                        if (!license.Product.ClassicConversion && classicConversion)
                        {
                            sb.AppendLine(string.Format("License {0} does not support conversion while actual assembly '{1}' requires conversion", valueName, objectId));
                            continue;
                        }
                        

                        // here ready for the check of the blacklist
                        int valueElementPos = blacklist.IndexOf(license.Number);
                        // The blacklist is plain text searched for the license number. The
                        // cancellation date is read as the 10 characters that start one character
                        // after the number, and it must be yyyy-MM-dd. For example, number "A1"
                        // found at position p gives a date taken from p + 3 to p + 12. Fewer than
                        // 10 characters there makes Substring throw.
                        if (valueElementPos >= 0)
                        {
                            // here everything matches - the license number was found in the blacklist
                            string blDateString = blacklist.Substring(valueElementPos + license.Number.Length + 1, 10);

                            DateTime blackListDate;
                            // A date that cannot be parsed rejects the license instead of ignoring
                            // the entry.
                            if (!DateTime.TryParseExact(blDateString, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out blackListDate))
                            {
                                sb.AppendLine(string.Format("License {0} could not validate the black list cancellation date {1}", valueName, blDateString));
                                continue;
                            }

                            // if the buildtime is after the blacklisting date and the license was created before it, the license is invalid
                            if (buildtime > blackListDate && blackListDate > license.Origin.Created)
                            {
                                sb.AppendLine(string.Format("License {0} blacklisted with cancellation date {1} and buildtime is after that date", valueName, blackListDate.ToString("yyyy-MM-dd")));
                                continue;
                            }
                        }

                        sb.AppendLine(string.Format("License {0} ok for use", valueName));

                        retValue = license;
                        break;
                    }
                }
            }
            log = sb.ToString();
            return retValue;
        }

    }


}
