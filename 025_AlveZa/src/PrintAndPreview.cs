/*
 * Declares a resolver delegate that maps a data item and document type to a value.
 */
using AlveZa.Report;

internal delegate object ValueResolver(DataItemBase dataItem, string documentType);
