// Stand-in for s2industries.ZUGFeRD: an electronic invoice (the common header, parties, lines, taxes and
// totals) read from and written as UN/CEFACT Cross Industry Invoice XML, in the 1.0 or the 2.x schema.
// Its public properties are what the engine turns into and from JSON.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace s2industries.ZUGFeRD
{
    public enum ZUGFeRDVersion { Version1, Version20, Version23 }

    public enum Profile { Unknown, Minimum, Basic, BasicWL, Comfort, Extended, XRechnung1, XRechnung }

    public enum ZUGFeRDFormats { CII, UBL }

    public class Party
    {
        public string ID { get; set; }
        public string GlobalID { get; set; }
        public string Name { get; set; }
        public string ContactName { get; set; }
        public string Street { get; set; }
        public string Postcode { get; set; }
        public string City { get; set; }
        public string Country { get; set; }
        public string VATID { get; set; }
        public string TaxID { get; set; }
    }

    public class TradeLineItem
    {
        public string LineID { get; set; }
        public string SellerAssignedID { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public decimal BilledQuantity { get; set; }
        public string UnitCode { get; set; } = "H87";
        public decimal NetUnitPrice { get; set; }
        public decimal LineTotalAmount { get; set; }
        public string TaxCategoryCode { get; set; } = "S";
        public decimal TaxPercent { get; set; }
    }

    public class Tax
    {
        public decimal BasisAmount { get; set; }
        public decimal TaxAmount { get; set; }
        public decimal Percent { get; set; }
        public string TypeCode { get; set; } = "VAT";
        public string CategoryCode { get; set; } = "S";
    }

    public class InvoiceDescriptor
    {
        public string InvoiceNo { get; set; }
        public DateTime? InvoiceDate { get; set; }
        public string Type { get; set; } = "380";
        public string Currency { get; set; } = "EUR";
        public string BuyerReference { get; set; }
        public string OrderNo { get; set; }
        public DateTime? ActualDeliveryDate { get; set; }
        public Profile Profile { get; set; } = Profile.Unknown;
        public List<string> Notes { get; set; } = new List<string>();
        public Party Seller { get; set; }
        public Party Buyer { get; set; }
        public List<TradeLineItem> TradeLineItems { get; set; } = new List<TradeLineItem>();
        public List<Tax> Taxes { get; set; } = new List<Tax>();
        public string PaymentMeansTypeCode { get; set; }
        public string IBAN { get; set; }
        public string BIC { get; set; }
        public string PaymentTermsDescription { get; set; }
        public DateTime? PaymentDueDate { get; set; }
        public decimal? LineTotalAmount { get; set; }
        public decimal? TaxBasisAmount { get; set; }
        public decimal? TaxTotalAmount { get; set; }
        public decimal? GrandTotalAmount { get; set; }
        public decimal? DuePayableAmount { get; set; }

        // ---- schema --------------------------------------------------------------------------------

        private static readonly XNamespace Rsm2 = "urn:un:unece:uncefact:data:standard:CrossIndustryInvoice:100";
        private static readonly XNamespace Ram2 = "urn:un:unece:uncefact:data:standard:ReusableAggregateBusinessInformationEntity:100";
        private static readonly XNamespace Udt2 = "urn:un:unece:uncefact:data:standard:UnqualifiedDataType:100";
        private static readonly XNamespace Rsm1 = "urn:ferd:CrossIndustryDocument:invoice:1p0";
        private static readonly XNamespace Ram1 = "urn:un:unece:uncefact:data:standard:ReusableAggregateBusinessInformationEntity:12";
        private static readonly XNamespace Udt1 = "urn:un:unece:uncefact:data:standard:UnqualifiedDataType:15";

        /// <summary>Where the 1.0 schema names an element otherwise than 2.x.</summary>
        private static readonly Dictionary<string, string> Version1Names = new Dictionary<string, string>
        {
            ["CrossIndustryInvoice"] = "CrossIndustryDocument",
            ["ExchangedDocumentContext"] = "SpecifiedExchangedDocumentContext",
            ["ExchangedDocument"] = "HeaderExchangedDocument",
            ["SupplyChainTradeTransaction"] = "SpecifiedSupplyChainTradeTransaction",
            ["ApplicableHeaderTradeAgreement"] = "ApplicableSupplyChainTradeAgreement",
            ["ApplicableHeaderTradeDelivery"] = "ApplicableSupplyChainTradeDelivery",
            ["ApplicableHeaderTradeSettlement"] = "ApplicableSupplyChainTradeSettlement",
            ["SpecifiedTradeSettlementHeaderMonetarySummation"] = "SpecifiedTradeSettlementMonetarySummation",
            ["SpecifiedLineTradeAgreement"] = "SpecifiedSupplyChainTradeAgreement",
            ["SpecifiedLineTradeDelivery"] = "SpecifiedSupplyChainTradeDelivery",
            ["SpecifiedLineTradeSettlement"] = "SpecifiedSupplyChainTradeSettlement",
            ["SpecifiedTradeSettlementLineMonetarySummation"] = "SpecifiedTradeSettlementMonetarySummation",
        };

        private static readonly Dictionary<Profile, string> ProfileIds2 = new Dictionary<Profile, string>
        {
            [Profile.Minimum] = "urn:factur-x.eu:1p0:minimum",
            [Profile.BasicWL] = "urn:factur-x.eu:1p0:basicwl",
            [Profile.Basic] = "urn:cen.eu:en16931:2017#compliant#urn:factur-x.eu:1p0:basic",
            [Profile.Comfort] = "urn:cen.eu:en16931:2017",
            [Profile.Extended] = "urn:cen.eu:en16931:2017#conformant#urn:factur-x.eu:1p0:extended",
            [Profile.XRechnung1] = "urn:cen.eu:en16931:2017#compliant#urn:xoev-de:kosit:standard:xrechnung_1.2",
            [Profile.XRechnung] = "urn:cen.eu:en16931:2017#compliant#urn:xeinkauf.de:kosit:xrechnung_3.0",
        };

        // ---- writing -------------------------------------------------------------------------------

        public void Save(Stream stream, ZUGFeRDVersion version, Profile profile, ZUGFeRDFormats format)
        {
            if (format != ZUGFeRDFormats.CII)
                throw new NotSupportedException("Only the CII format is written.");
            var ci = CultureInfo.InvariantCulture;
            XNamespace ram = Ram2, udt = Udt2;
            XElement R(string name, params object[] content) => new XElement(ram + name, content.Where(c => c != null));
            XElement Text(string name, string value) => string.IsNullOrEmpty(value) ? null : R(name, value);
            XElement Amount(string name, decimal? value, bool currency = false) => value == null ? null : R(name, currency ? new XAttribute("currencyID", Currency) : null, value.Value.ToString("0.00", ci));
            XElement Date(string name, DateTime? value) => value == null ? null : R(name, new XElement(udt + "DateTimeString", new XAttribute("format", "102"), value.Value.ToString("yyyyMMdd", ci)));
            XElement PartyElement(string name, Party p) => p == null ? null : R(name,
                Text("ID", p.ID), Text("Name", p.Name),
                string.IsNullOrEmpty(p.ContactName) ? null : R("DefinedTradeContact", R("PersonName", p.ContactName)),
                R("PostalTradeAddress", Text("PostcodeCode", p.Postcode), Text("LineOne", p.Street), Text("CityName", p.City), Text("CountryID", p.Country)),
                string.IsNullOrEmpty(p.VATID) ? null : R("SpecifiedTaxRegistration", new XElement(ram + "ID", new XAttribute("schemeID", "VA"), p.VATID)),
                string.IsNullOrEmpty(p.TaxID) ? null : R("SpecifiedTaxRegistration", new XElement(ram + "ID", new XAttribute("schemeID", "FC"), p.TaxID)));
            XElement TaxElement(Tax t) => R("ApplicableTradeTax", Amount("CalculatedAmount", t.TaxAmount), Text("TypeCode", t.TypeCode), Amount("BasisAmount", t.BasisAmount),
                Text("CategoryCode", t.CategoryCode), R("RateApplicablePercent", t.Percent.ToString("0.##", ci)));

            var profileId = version == ZUGFeRDVersion.Version1
                ? "urn:ferd:CrossIndustryDocument:invoice:1p0:" + (profile == Profile.Comfort ? "comfort" : profile == Profile.Extended ? "extended" : "basic")
                : ProfileIds2.TryGetValue(profile, out var id) ? id : ProfileIds2[Profile.Comfort];
            var root = new XElement(Rsm2 + "CrossIndustryInvoice",
                new XAttribute(XNamespace.Xmlns + "rsm", Rsm2.NamespaceName),
                new XAttribute(XNamespace.Xmlns + "ram", Ram2.NamespaceName),
                new XAttribute(XNamespace.Xmlns + "udt", Udt2.NamespaceName),
                new XElement(Rsm2 + "ExchangedDocumentContext", R("GuidelineSpecifiedDocumentContextParameter", R("ID", profileId))),
                new XElement(Rsm2 + "ExchangedDocument", Text("ID", InvoiceNo), Text("TypeCode", Type), Date("IssueDateTime", InvoiceDate),
                    Notes.Select(n => R("IncludedNote", R("Content", n)))),
                new XElement(Rsm2 + "SupplyChainTradeTransaction",
                    TradeLineItems.Select(l => R("IncludedSupplyChainTradeLineItem",
                        R("AssociatedDocumentLineDocument", Text("LineID", l.LineID)),
                        R("SpecifiedTradeProduct", Text("SellerAssignedID", l.SellerAssignedID), Text("Name", l.Name), Text("Description", l.Description)),
                        R("SpecifiedLineTradeAgreement", R("NetPriceProductTradePrice", Amount("ChargeAmount", l.NetUnitPrice))),
                        R("SpecifiedLineTradeDelivery", R("BilledQuantity", new XAttribute("unitCode", l.UnitCode ?? "H87"), l.BilledQuantity.ToString("0.####", ci))),
                        R("SpecifiedLineTradeSettlement",
                            R("ApplicableTradeTax", R("TypeCode", "VAT"), Text("CategoryCode", l.TaxCategoryCode), R("RateApplicablePercent", l.TaxPercent.ToString("0.##", ci))),
                            R("SpecifiedTradeSettlementLineMonetarySummation", Amount("LineTotalAmount", l.LineTotalAmount))))),
                    R("ApplicableHeaderTradeAgreement", Text("BuyerReference", BuyerReference), PartyElement("SellerTradeParty", Seller), PartyElement("BuyerTradeParty", Buyer),
                        string.IsNullOrEmpty(OrderNo) ? null : R("BuyerOrderReferencedDocument", R("IssuerAssignedID", OrderNo))),
                    R("ApplicableHeaderTradeDelivery", ActualDeliveryDate == null ? null : R("ActualDeliverySupplyChainEvent", Date("OccurrenceDateTime", ActualDeliveryDate))),
                    R("ApplicableHeaderTradeSettlement", Text("InvoiceCurrencyCode", Currency),
                        string.IsNullOrEmpty(PaymentMeansTypeCode) && string.IsNullOrEmpty(IBAN) ? null : R("SpecifiedTradeSettlementPaymentMeans", Text("TypeCode", PaymentMeansTypeCode ?? "58"),
                            string.IsNullOrEmpty(IBAN) ? null : R("PayeePartyCreditorFinancialAccount", R("IBANID", IBAN)),
                            string.IsNullOrEmpty(BIC) ? null : R("PayeeSpecifiedCreditorFinancialInstitution", R("BICID", BIC))),
                        Taxes.Select(TaxElement),
                        PaymentTermsDescription == null && PaymentDueDate == null ? null : R("SpecifiedTradePaymentTerms", Text("Description", PaymentTermsDescription), Date("DueDateDateTime", PaymentDueDate)),
                        R("SpecifiedTradeSettlementHeaderMonetarySummation", Amount("LineTotalAmount", LineTotalAmount), Amount("TaxBasisTotalAmount", TaxBasisAmount),
                            Amount("TaxTotalAmount", TaxTotalAmount, true), Amount("GrandTotalAmount", GrandTotalAmount), Amount("DuePayableAmount", DuePayableAmount)))));
            if (version == ZUGFeRDVersion.Version1)
                root = Rename(root, Rsm2, Ram2, Udt2, Rsm1, Ram1, Udt1, Version1Names);
            // UTF-8 without a byte order mark, so the bytes start with the XML itself.
            using (var writer = System.Xml.XmlWriter.Create(stream, new System.Xml.XmlWriterSettings { Encoding = new System.Text.UTF8Encoding(false), Indent = true, CloseOutput = false }))
                new XDocument(new XDeclaration("1.0", "UTF-8", null), root).Save(writer);
            Profile = profile;
        }

        public void Save(string fileName, ZUGFeRDVersion version, Profile profile, ZUGFeRDFormats format)
        {
            using (var file = File.Create(fileName))
                Save(file, version, profile, format);
        }

        private static XElement Rename(XElement element, XNamespace rsmFrom, XNamespace ramFrom, XNamespace udtFrom, XNamespace rsmTo, XNamespace ramTo, XNamespace udtTo, Dictionary<string, string> names)
        {
            var ns = element.Name.Namespace == rsmFrom ? rsmTo : element.Name.Namespace == ramFrom ? ramTo : element.Name.Namespace == udtFrom ? udtTo : element.Name.Namespace;
            var local = names.TryGetValue(element.Name.LocalName, out var other) ? other : element.Name.LocalName;
            var result = new XElement(ns + local);
            foreach (var attribute in element.Attributes())
            {
                var value = attribute.Value == rsmFrom.NamespaceName ? rsmTo.NamespaceName : attribute.Value == ramFrom.NamespaceName ? ramTo.NamespaceName : attribute.Value == udtFrom.NamespaceName ? udtTo.NamespaceName : attribute.Value;
                result.Add(new XAttribute(attribute.Name, value));
            }
            foreach (var node in element.Nodes())
                result.Add(node is XElement child ? Rename(child, rsmFrom, ramFrom, udtFrom, rsmTo, ramTo, udtTo, names) : node);
            return result;
        }

        // ---- reading -------------------------------------------------------------------------------

        public static InvoiceDescriptor Load(string fileName)
        {
            using (var file = File.OpenRead(fileName))
                return Load(file);
        }

        /// <summary>Reads an invoice in the 1.0 or the 2.x CII schema.</summary>
        public static InvoiceDescriptor Load(Stream stream)
        {
            var root = XDocument.Load(stream).Root;
            if (root == null || (root.Name.LocalName != "CrossIndustryInvoice" && root.Name.LocalName != "CrossIndustryDocument"))
                throw new InvalidDataException("The document is no Cross Industry Invoice.");
            if (root.Name.LocalName == "CrossIndustryDocument")
                root = Rename(root, Rsm1, Ram1, Udt1, Rsm2, Ram2, Udt2, Version1Names.Where(p => p.Key != "SpecifiedTradeSettlementLineMonetarySummation").ToDictionary(p => p.Value, p => p.Key));
            XNamespace ram = Ram2;
            var ci = CultureInfo.InvariantCulture;
            string Text(XElement e, params string[] path)
            {
                foreach (var name in path)
                    e = e?.Elements().FirstOrDefault(x => x.Name.LocalName == name);
                return e?.Value;
            }
            decimal? Number(XElement e, params string[] path) => decimal.TryParse(Text(e, path), NumberStyles.Number, ci, out var d) ? d : (decimal?)null;
            DateTime? Date(XElement e, params string[] path) => DateTime.TryParseExact(Text(e, path)?.Trim(), "yyyyMMdd", ci, DateTimeStyles.None, out var d) ? d : (DateTime?)null;
            IEnumerable<XElement> All(XElement e, string name) => e?.Elements().Where(x => x.Name.LocalName == name) ?? Enumerable.Empty<XElement>();
            XElement One(XElement e, string name) => All(e, name).FirstOrDefault();
            Party PartyOf(XElement p) => p == null ? null : new Party
            {
                ID = Text(p, "ID"),
                Name = Text(p, "Name"),
                ContactName = Text(p, "DefinedTradeContact", "PersonName"),
                Postcode = Text(p, "PostalTradeAddress", "PostcodeCode"),
                Street = Text(p, "PostalTradeAddress", "LineOne"),
                City = Text(p, "PostalTradeAddress", "CityName"),
                Country = Text(p, "PostalTradeAddress", "CountryID"),
                VATID = All(p, "SpecifiedTaxRegistration").Select(r => One(r, "ID")).FirstOrDefault(i => (string)i?.Attribute("schemeID") == "VA")?.Value,
                TaxID = All(p, "SpecifiedTaxRegistration").Select(r => One(r, "ID")).FirstOrDefault(i => (string)i?.Attribute("schemeID") == "FC")?.Value,
            };

            var document = One(root, "ExchangedDocument");
            var transaction = One(root, "SupplyChainTradeTransaction");
            var agreement = One(transaction, "ApplicableHeaderTradeAgreement");
            var settlement = One(transaction, "ApplicableHeaderTradeSettlement");
            var sums = One(settlement, "SpecifiedTradeSettlementHeaderMonetarySummation");
            var profileId = Text(root, "ExchangedDocumentContext", "GuidelineSpecifiedDocumentContextParameter", "ID") ?? string.Empty;
            var result = new InvoiceDescriptor
            {
                InvoiceNo = Text(document, "ID"),
                Type = Text(document, "TypeCode"),
                InvoiceDate = Date(document, "IssueDateTime", "DateTimeString"),
                Notes = All(document, "IncludedNote").Select(n => Text(n, "Content")).ToList(),
                BuyerReference = Text(agreement, "BuyerReference"),
                OrderNo = Text(agreement, "BuyerOrderReferencedDocument", "IssuerAssignedID"),
                Seller = PartyOf(One(agreement, "SellerTradeParty")),
                Buyer = PartyOf(One(agreement, "BuyerTradeParty")),
                ActualDeliveryDate = Date(One(transaction, "ApplicableHeaderTradeDelivery"), "ActualDeliverySupplyChainEvent", "OccurrenceDateTime", "DateTimeString"),
                Currency = Text(settlement, "InvoiceCurrencyCode"),
                PaymentMeansTypeCode = Text(settlement, "SpecifiedTradeSettlementPaymentMeans", "TypeCode"),
                IBAN = Text(settlement, "SpecifiedTradeSettlementPaymentMeans", "PayeePartyCreditorFinancialAccount", "IBANID"),
                BIC = Text(settlement, "SpecifiedTradeSettlementPaymentMeans", "PayeeSpecifiedCreditorFinancialInstitution", "BICID"),
                PaymentTermsDescription = Text(settlement, "SpecifiedTradePaymentTerms", "Description"),
                PaymentDueDate = Date(settlement, "SpecifiedTradePaymentTerms", "DueDateDateTime", "DateTimeString"),
                Taxes = All(settlement, "ApplicableTradeTax").Select(t => new Tax
                {
                    TaxAmount = Number(t, "CalculatedAmount") ?? 0,
                    TypeCode = Text(t, "TypeCode"),
                    BasisAmount = Number(t, "BasisAmount") ?? 0,
                    CategoryCode = Text(t, "CategoryCode"),
                    Percent = Number(t, "RateApplicablePercent") ?? Number(t, "ApplicablePercent") ?? 0
                }).ToList(),
                LineTotalAmount = Number(sums, "LineTotalAmount"),
                TaxBasisAmount = Number(sums, "TaxBasisTotalAmount"),
                TaxTotalAmount = Number(sums, "TaxTotalAmount"),
                GrandTotalAmount = Number(sums, "GrandTotalAmount"),
                DuePayableAmount = Number(sums, "DuePayableAmount"),
                TradeLineItems = All(transaction, "IncludedSupplyChainTradeLineItem").Select(l => new TradeLineItem
                {
                    LineID = Text(l, "AssociatedDocumentLineDocument", "LineID"),
                    SellerAssignedID = Text(l, "SpecifiedTradeProduct", "SellerAssignedID"),
                    Name = Text(l, "SpecifiedTradeProduct", "Name"),
                    Description = Text(l, "SpecifiedTradeProduct", "Description"),
                    NetUnitPrice = Number(l, "SpecifiedLineTradeAgreement", "NetPriceProductTradePrice", "ChargeAmount") ?? 0,
                    BilledQuantity = Number(l, "SpecifiedLineTradeDelivery", "BilledQuantity") ?? 0,
                    UnitCode = (string)One(One(l, "SpecifiedLineTradeDelivery"), "BilledQuantity")?.Attribute("unitCode"),
                    TaxCategoryCode = Text(l, "SpecifiedLineTradeSettlement", "ApplicableTradeTax", "CategoryCode"),
                    TaxPercent = Number(l, "SpecifiedLineTradeSettlement", "ApplicableTradeTax", "RateApplicablePercent") ?? 0,
                    // In the 1.0 schema the line summation has the header summation's name.
                    LineTotalAmount = Number(l, "SpecifiedLineTradeSettlement", "SpecifiedTradeSettlementLineMonetarySummation", "LineTotalAmount")
                        ?? Number(l, "SpecifiedLineTradeSettlement", "SpecifiedTradeSettlementHeaderMonetarySummation", "LineTotalAmount") ?? 0,
                }).ToList(),
            };
            result.Profile = profileId.Contains("xrechnung_1") ? Profile.XRechnung1 : profileId.Contains("xrechnung") ? Profile.XRechnung
                : profileId.EndsWith("minimum") ? Profile.Minimum : profileId.EndsWith("basicwl") ? Profile.BasicWL
                : profileId.EndsWith("basic") ? Profile.Basic : profileId.EndsWith("extended") ? Profile.Extended
                : profileId.EndsWith("comfort") || profileId == "urn:cen.eu:en16931:2017" ? Profile.Comfort : Profile.Unknown;
            return result;
        }
    }
}
