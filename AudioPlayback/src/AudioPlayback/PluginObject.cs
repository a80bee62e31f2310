/*
 * Describes plugins: PluginInfo carries a name, group, author, details, char code and three
 * version numbers. PluginObject gives a plugin that info plus icon and resource hooks that do
 * nothing by default.
 */
using System.Windows;

namespace AudioPlayback
{
    public struct PluginInfo
    {
        string name_;
        string groupName_;
        string auth_;
        string detailInfo_;
        string charCode_;
        uint majorVersion_;
        uint minorVersion_;
        uint buildVersion_;
        public string Name { get { return name_; } set { name_ = value; } }
        public string GroupName { get { return groupName_; } set { groupName_ = value; } }
        public string Auth { get { return auth_; } set { auth_ = value; } }
        public string DetailInfo { get { return detailInfo_; } set { detailInfo_ = value; } }
        public string CharCode { get { return charCode_; } set { charCode_ = value; } }
        public uint MajorVersion { get { return majorVersion_; } set { majorVersion_ = value; } }
        public uint MinorVersion { get { return minorVersion_; } set { minorVersion_ = value; } }
        public uint BuildVersion { get { return buildVersion_; } set { buildVersion_ = value; } }

        /// <summary>
        /// Returns only the name, so an unset name gives null.
        /// </summary>
        public override string ToString()
        {
            return name_;
        }
    }

    public abstract class PluginObject
    {
        /// <summary>
        /// A public struct field, so Info.Name = ... changes this object's info in place, while a
        /// copied PluginInfo is independent.
        /// </summary>
        public PluginInfo Info;

        // for display object on GUI
        public virtual System.Windows.UIElement CreateIcon() { return null; }

        public virtual PluginResource CreatePluginResource() { return null; }
        public virtual void SetPluginResource(PluginResource plugin_resource) { }

    }

}
