/*
 * Turns the XML element under the reader into a parameter object chosen by its element name, and
 * lets the new object read its own attributes and children. Unknown names yield null, which
 * loadParameterList leaves out.
 */
using System.Xml;
using AudioPlayback;

class ParamFactory
{
    public static IParam LoadParam(XmlReader reader)
    {
        IParam param = null;
        if (reader.Name == "ParamDouble")
        {
            param = new ParamDouble();
            param.ReadFromXml(reader);
        }
        else if (reader.Name == "ParamString")
        {
            param = new ParamString();
            param.ReadFromXml(reader);
        }
        else if (reader.Name == "ParamTemplate")
        {
            param = new ParamTemplate();
            param.ReadFromXml(reader);
        }
        else if (reader.Name == "ParamComboBox")
        {
            param = new ParamComboBox();
            param.ReadFromXml(reader);
        }
        else if (reader.Name == "ParamRadioButton")
        {
            param = new ParamRadioButton();
            param.ReadFromXml(reader);
        }
        else if (reader.Name == "ParamCheckBox")
        {
            param = new ParamCheckBox();
            param.ReadFromXml(reader);
        }
        else if (reader.Name == "ParamStrokeCollection")
        {
            param = new ParamStrokeCollection();
            param.ReadFromXml(reader);
        }
        else
        {
            if (reader.Name == "ParamVector2")
            {
                // ParamVector2 and ParamColorPicker are built here with a null name and code, plus
                // a zero vector or default(Color). ReadFromXml replaces name and code only when
                // those attributes exist, so a node without them yields a parameter whose Name and
                // CharCode stay null.
                param = new ParamVector2(null, null, 0f, 0f);
                param.ReadFromXml(reader);
            }
            else
            {
                if (reader.Name == "ParamColorPicker")
                {
                    param = new ParamColorPicker(null, null, default(System.Windows.Media.Color), false, null);
                    param.ReadFromXml(reader);
                }
                else
                {
                    // This local string has the same name as the type and hides it in this scope,
                    // so the constructor call must spell out AudioPlayback.TransitionParameter.
                    // The same holds for PresetAnimationParameter below, and both types read from
                    // the reader in their constructors.
                    string TransitionParameter = "TransitionParameter";
                    if (reader.Name == TransitionParameter)
                    {
                        param = new AudioPlayback.TransitionParameter(reader);
                    }
                    else
                    {
                        string PresetAnimationParameter = "PresetAnimationParameter";
                        if (reader.Name == PresetAnimationParameter)
                        {
                            param = new AudioPlayback.PresetAnimationParameter(reader);
                        }
                    }
                }
            }
        }
        return param;
    }

}
