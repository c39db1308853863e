/*
 * Converts report style properties and drillthrough parameters from the report object model into
 * the compact forms the renderer writes: a one-byte id paired with a translated enum byte, an int
 * or a string. Literal style values are read from the Style definition and expression-based ones
 * from the evaluated StyleInstance. The two GetStylePropByte overloads are the shared step that
 * picks the enum type by id and translates it through StyleEnumConverter. SetStyle sends results
 * to a StyleWriter, as AddInstanceStyles does after mapping attribute names through
 * ConvertROMTORPL, while WriteStyleProp and WriteStyleReportProperty write id-value pairs to a
 * BinaryWriter. Drillthrough parameters are flattened into one delimited string.
 */
using System.Collections.Generic;
using System.Text;
using Microsoft.ReportingServices.OnDemandReportRendering; 

namespace GalleVel.XamlRendering
{
    /********************************************************************
    ***************************** Utiliy.cs ****************************
     * Helpers that read style properties from the ROM and convert them
     * to the SPBIF/RPL format.
     * *******************************************************************/
    #region utility
    internal class Utility
    {
        // The 2 are almost duplicate functions, but perform differently.  1 for when the ROM value was a non expresion
        // this would happen when items are in the body( not tablix or list ), and if in a tablix or list but not inside a cell
        internal static byte? GetNonCompiledEnumProp(byte styleAttributeRplId, StyleAttributeNames styleAttributeName, Style style, StyleInstance styleInstance)
        {
            // Returns null when there is no style, the attribute is absent, an expression has no
            // instance or evaluates to null, or the id is not one that GetStylePropByte handles.
            if (style != null)
            {
                ReportProperty styleProp = (ReportProperty)style[styleAttributeName];

                if(styleProp == null)
                    return null;

                // The definition property is cast to the enum property type chosen by the id, so
                // an id that does not match the attribute throws InvalidCastException.
                if (!styleProp.IsExpression)
                     return Utility.GetStylePropByte(styleAttributeRplId, styleProp);

                else if(styleInstance != null) // if style prop is an expression
                {                    
                    object instanceStyleProp = styleInstance[styleAttributeName];

                    if(instanceStyleProp != null)
                    {
                        // The flag only carries a result out of the object overload; it is
                        // discarded because only a byte result is used here.
                        bool convertToString = false;
                        
                        return Utility.GetStylePropByte(styleAttributeRplId, instanceStyleProp, ref convertToString);
                    }
                }
            }

            return null;
        }

        //	append the names and values of the drillthrough parameters to the string
        internal static void AddDrillthroughParameters(StringBuilder sb, ParameterCollection parameters)
        {
            // A null or empty collection appends nothing. Otherwise each parameter is written as
            // its name, "-|-" and its value, with "-||-" between parameters and "-||||-" between
            // the values of a multi-value parameter; A = 1 and B = {x, y} give
            // "A-|-1-||-B-|-x-||||-y".
            if (null == parameters || parameters.Count == 0)
                return;

            // Cleared only after a non-null parameter has been written, so skipped nulls never
            // produce a leading separator.
            bool first = true;

            foreach (Microsoft.ReportingServices.OnDemandReportRendering.Parameter p in parameters)
            {
                if (null != p)
                {
                    // Only the evaluated instance value can be an object[]; a literal yields the
                    // property object itself, which is not an array, so literal values always take
                    // the single-value branch.
                    object parameterValue = p.Value.IsExpression ? (object)p.Instance.Value : p.Value;

                    sb.Append((first ? "" : "-||-") + p.Name + "-|-");
                    if (parameterValue is object[])
                    {
                        object[] values = parameterValue as object[];
                        bool firstvalue = true;
                        for (int i = 0; i < values.Length; i++)
                        {
                            parameterValue = values[i];

                            if (firstvalue)
                            {
                                firstvalue = false;
                                // Null elements become empty strings, so B = {null, y} writes
                                // "B-|--||||-y".
                                sb.Append(null == parameterValue ? "" : parameterValue.ToString());
                            }
                            else
                            {
                                sb.Append("-||||-" + (null == parameterValue ? "" : parameterValue.ToString()));
                            }
                        }
                    }
                    else
                    {
                        // This branch reads p.Instance.Value for literal and expression parameters
                        // alike, not the parameterValue chosen above.
                        sb.Append(null == p.Instance.Value ? "" : p.Instance.Value.ToString());
                    }
                    first = false;
                }
            }
        }

        //	see if any of the style properties have been set dynamically
        //	and if so, pick them up and use them to override the referenced
        //	style object
        //
        //	the 'dynamic' styles are stored as a map from RPL type to value
        //	in a dictionary.
        internal static void AddInstanceStyles(StyleInstance styleInst, ref Dictionary<byte, object> styles)
        {
            // Only the attributes the instance lists are visited. An empty list returns before any
            // dictionary is created, so styles can stay null for the caller.
            List<StyleAttributeNames> instanceStyles = ((StyleBaseInstance)styleInst).StyleAttributes;
            
            if (instanceStyles.Count == 0)
                return;

            // Created lazily and handed back through ref, so the caller's variable then points at
            // the new dictionary.
            if (styles == null)
                styles = new Dictionary<byte, object>();

            // The writer wraps this same dictionary, so SetStyle's writes land in the caller's map
            // keyed by RPL id.
            StyleWriter writer = new StyleWriterDictionary(styles);
                        
            foreach(StyleAttributeNames attribName in instanceStyles)
            {
                object styleProp = ((StyleBaseInstance)styleInst)[attribName];

                if (styleProp != null)
                    SetStyle(ConvertROMTORPL(attribName), styleProp, writer);
            }
        }

        /// <summary>
        /// FontStyle, FontWeight, TextDecoration, TextAlign and Calendar map to ids that
        /// GetStylePropByte turns into enum bytes. NumeralVariant maps to 0x25 (37), which SetStyle
        /// writes as an int, and the other listed names are written as strings. Any unlisted name
        /// returns 0.
        /// </summary>
        internal static byte ConvertROMTORPL(StyleAttributeNames ROMType)
        {
            switch(ROMType)
            {
                case StyleAttributeNames.FontStyle:
                    return 0x13;
                case StyleAttributeNames.FontFamily:
                    return 0x14;
                case StyleAttributeNames.FontSize:
                    return 0x15;
                case StyleAttributeNames.FontWeight:
                    return 0x16;
                case StyleAttributeNames.Format:
                    return 0x17;
                case StyleAttributeNames.TextDecoration:
                    return 0x18;
                case StyleAttributeNames.TextAlign:
                    return 0x19;
                case StyleAttributeNames.Color:
                    return 0x1B;
                case StyleAttributeNames.LineHeight:
                    return 0x1C;
                case StyleAttributeNames.Language:
                    return 0x20;
                case StyleAttributeNames.Calendar:
                    return 0x26;
                case StyleAttributeNames.NumeralLanguage:
                    return 0x24;
                case StyleAttributeNames.NumeralVariant:
                    return 0x25;
                default:
                    return 0;
            }
        }
            
        // set a value in the StyleWriter (used to record styles being used to write the report)
        internal static void SetStyle(byte rplId, object styleProp, StyleWriter writer)
        {
            // Stays true unless GetStylePropByte clears it, which only ids 0x06 to 0x09 do; it
            // decides whether a null byte falls back to the value's text.
            bool convertToString = true;

            switch (rplId)
            {
                // Id 33 is never written. Id 37 is unboxed as an int and written only when
                // positive, so 0 and negatives are dropped, and a value boxed as any other type
                // makes the cast throw.
                case 33:
                    break;
                case 37:
                    int argb = (int)styleProp;
                    if (argb > 0)
                        writer.Write(rplId, argb);
                    break;
                default:
                    // FontWeight arrives as 0x16 and is written as its translated byte; FontFamily
                    // arrives as 0x14, gets null here and, with the flag still true, is written as
                    // its ToString text.
                    byte? styleByte = GetStylePropByte(rplId, styleProp, ref convertToString);

                    if (styleByte != null)
                        writer.Write(rplId, (byte)styleByte);
                    else if (convertToString)
                        writer.Write(rplId, styleProp.ToString());
                    break;
            }
        }

        //	serialize the expression based style properties from a human readable
        //	format (i.e. the RDL) into the internal SPBIF format
        internal void WriteStyleProp(Style styleDef, StyleInstance style, System.IO.BinaryWriter spbifWriter, StyleAttributeNames name, byte spbifType)
        {
            // Unlike the rest of the class this is an instance method. Only expression properties
            // are written; a null definition, a missing property or a literal writes nothing. When
            // the instance has no evaluated value, the definition property is written through
            // WriteStyleReportProperty instead.
            if (styleDef != null)
            {
                ReportProperty styleProp = (ReportProperty)styleDef[name];

                if (styleProp != null && styleProp.IsExpression)
                {
                    object instanceStyleProp = style[name];
                    
                    if (instanceStyleProp == null)
                        WriteStyleReportProperty(styleProp, spbifWriter, spbifType);                    
                    else
                    {
                        // Each record is the type byte followed by its value, so a reader sees the
                        // id first. BinaryWriter writes the int as four bytes and the string with
                        // a length prefix, and the same rules for 33 and 37 as in SetStyle apply.
                        switch (spbifType)
                        {
                            case 37:
                                int argb = (int)instanceStyleProp;
                                if (argb > 0)
                                {
                                    spbifWriter.Write(spbifType);
                                    spbifWriter.Write(argb);
                                }
                                break;
                            case 33:
                                break;
                            default:
                                bool convertToString = true;
                                byte? styleByte = GetStylePropByte(spbifType, instanceStyleProp, ref convertToString);
                                if (styleByte != null)
                                {
                                    spbifWriter.Write(spbifType);
                                    spbifWriter.Write((byte)styleByte);
                                }
                                else if (convertToString)
                                {
                                    string strval = instanceStyleProp.ToString();
                                    // When ToString gives null, neither the id nor a value is
                                    // written, so pairs stay whole.
                                    if (strval != null)
                                    {
                                        spbifWriter.Write(spbifType);
                                        spbifWriter.Write(strval);
                                    }
                                }
                                break;
                        }
                    }
                }
            }
        }

		//	handle the case of a style property being defined directly on the report item (not via the style)
        internal static void WriteStyleReportProperty(ReportProperty styleProp, System.IO.BinaryWriter spbifWriter, byte spbifType)
        {
            // Dispatches on the property's runtime type. String, size and color properties are
            // written as text, int properties only when positive, and every other type is treated
            // as an enum and written as a byte when GetStylePropByte knows the id. A null property
            // or value writes nothing, and the id byte is never written without its value.
            if (null != styleProp)
            {
                if (styleProp is ReportStringProperty)
                {
                    ReportStringProperty reportStringProperty = (ReportStringProperty)styleProp;

                    if (reportStringProperty.Value != null)
                    {
                        spbifWriter.Write(spbifType);
                        spbifWriter.Write(reportStringProperty.Value);
                    }
                }
                else if (styleProp is ReportSizeProperty)
                {
                    ReportSizeProperty reportSizeProperty = (ReportSizeProperty)styleProp;

                    if (reportSizeProperty.Value != null)
                    {
                        spbifWriter.Write(spbifType);
                        spbifWriter.Write(reportSizeProperty.Value.ToString());
                    }
                }
                else if (styleProp is ReportColorProperty)
                {
                    ReportColorProperty reportColorProperty = (ReportColorProperty)styleProp;
                    
                    if (reportColorProperty.Value != null)
                    {
                        spbifWriter.Write(spbifType);
                        spbifWriter.Write(reportColorProperty.Value.ToString());
                    }
                }
                else if (styleProp is ReportIntProperty )
                {
                    ReportIntProperty reportIntProperty = (ReportIntProperty)styleProp;

                    if (reportIntProperty.Value > 0)
                    {
                        spbifWriter.Write(spbifType);
                        spbifWriter.Write(reportIntProperty.Value);
                    }
                }
                else   // assume an enum
                {
                    // A property that is not the enum type the id selects throws
                    // InvalidCastException from the cast in GetStylePropByte; an unknown id
                    // returns null and nothing is written.
                    byte? styleByte = GetStylePropByte(spbifType, styleProp);

                    if (styleByte != null)
                    {
                        spbifWriter.Write(spbifType);
                        spbifWriter.Write((byte)styleByte);
                    }
                }
            }
        }


        // convert ROM value to RPL byte
        internal static byte? GetStylePropByte(byte spbifType, ReportProperty styleProp)
        {
            // Ids 0x05 to 0x09 all read BorderStyles. Any id outside the listed cases returns
            // null, and the caller then writes nothing.
            switch (spbifType)
            {
                case 0x05:
                case 0x06:
                case 0x07:
                case 0x08:
                case 0x09:
                    return StyleEnumConverter.Translate(((ReportEnumProperty<BorderStyles>)styleProp).Value);
                case 0x13: // fontstyle
                    return StyleEnumConverter.Translate(((ReportEnumProperty<FontStyles>)styleProp).Value);
                case 0x16: // FontWeight
                    return StyleEnumConverter.Translate(((ReportEnumProperty<FontWeights>)styleProp).Value);
                case 0x18: // TextDecoration
                    return StyleEnumConverter.Translate(((ReportEnumProperty<TextDecorations>)styleProp).Value);
                case 0x19: // TextAlign
                    return StyleEnumConverter.Translate(((ReportEnumProperty<TextAlignments>)styleProp).Value);
                case 0x1A: // VerticalAlign
                    return StyleEnumConverter.Translate(((ReportEnumProperty<VerticalAlignments>)styleProp).Value);
                case 0x1D: // Direction
                    return StyleEnumConverter.Translate(((ReportEnumProperty<Directions>)styleProp).Value);
                case 0x1E: // WritingMode
                    return StyleEnumConverter.Translate(((ReportEnumProperty<WritingModes>)styleProp).Value);
                case 0x1F: // UnicodeBiDi
                    return StyleEnumConverter.Translate(((ReportEnumProperty<UnicodeBiDiTypes>)styleProp).Value);
                case 0x23: // Background Repeat
                    return StyleEnumConverter.Translate(((ReportEnumProperty<BackgroundRepeatTypes>)styleProp).Value);
                case 0x26: // Calendar
                    return StyleEnumConverter.Translate(((ReportEnumProperty<Calendars>)styleProp).Value);
                default:
                    return null; 
            }
        }

        // convert ROM value to RPL byte
        internal static byte? GetStylePropByte(byte spbifType, object styleProp, ref bool convertToString)
        {
            // Uses the same id table as the overload above, but for an already evaluated boxed
            // value, which is unboxed to the enum type the id selects. Id 0x05 leaves
            // convertToString alone while 0x06 to 0x09 clear it, so if no byte comes back, only
            // 0x05 lets the caller fall back to text.
            switch (spbifType)
            {
                case 0x05:
                    return StyleEnumConverter.Translate((BorderStyles)styleProp);
                case 0x06:
                case 0x07:
                case 0x08:
                case 0x09:
                    convertToString = false;
                    return StyleEnumConverter.Translate((BorderStyles)styleProp);
                case 0x13: // fontstyle
                    return StyleEnumConverter.Translate((FontStyles)styleProp);
                case 0x16: // FontWeight
                    return StyleEnumConverter.Translate((FontWeights)styleProp);
                case 0x18: // TextDecoration
                    return StyleEnumConverter.Translate((TextDecorations)styleProp);
                case 0x19: // TextAlign
                    return StyleEnumConverter.Translate((TextAlignments)styleProp);
                case 0x1A: // VerticalAlign
                    return StyleEnumConverter.Translate((VerticalAlignments)styleProp);
                case 0x1D: // Direction
                    return StyleEnumConverter.Translate((Directions)styleProp);
                case 0x1E: // WritingMode
                    return StyleEnumConverter.Translate((WritingModes)styleProp);
                case 0x1F: // UnicodeBiDi
                    return StyleEnumConverter.Translate((UnicodeBiDiTypes)styleProp);
                case 0x23: // Background Repeat
                    return StyleEnumConverter.Translate((BackgroundRepeatTypes)styleProp);
                case 0x26: // Calendar
                    return StyleEnumConverter.Translate((Calendars)styleProp);
                default:
                    return null; 
            }
        }
    }
    #endregion
}
