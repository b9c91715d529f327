// Namespaces the designer's files import for classes of the product that this build does not hold
// (the report gallery, the page header designer, the F# converter, the NAV object model); see the
// README, "Left out of the build".
namespace AlveZa.Gallery { }
namespace AlveZa.Header { }
namespace AlveZa.Report.Objects { }
namespace AlveZa.ReportConvert.FSharp { }
namespace Navigator.Dal { }
namespace NavReportConvert { }
