/*
 * Names four kinds of XML markup: comment, instruction, declaration, doctype.
 */
namespace Stimmig;

enum xml_markup_kind { comment, instruction, declaration, doctype }
