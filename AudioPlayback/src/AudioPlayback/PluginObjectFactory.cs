/*
 * Creates plugin objects by reflection from a class name in an assembly, and caches metadata read
 * from sample instances. Each factory constructor builds one or more throwaway instances without a
 * plugin resource, only to read Info and type-specific values. CreateInstance is the single
 * creation path: under a lock on the factory, it lazily gets one PluginResource from the first
 * instance that needs it and hands that same resource to later instances.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace AudioPlayback
{
    public class PluginObjectFactory
    {
        protected string className;
        protected Assembly thisAssembly;
        /// <summary>
        /// Shared by every instance created with a resource; stays null until the first
        /// CreateInstance(true) call.
        /// </summary>
        protected PluginResource pluginResource;
        public PluginInfo Info;
        // Methods
        public PluginObjectFactory(Assembly assembly, string class_name)
        {
            this.className = class_name;
            this.thisAssembly = assembly;
            this.pluginResource = null;
            // Info is read from an instance built without a resource, so registering a factory
            // never calls CreatePluginResource.
            this.Info = this.CreateInstance(false).Info;
        }

        public virtual PluginObject CreateInstance()
        {
            return this.CreateInstance(true);
        }

        public virtual PluginObject CreateInstance(bool need_plugin_resource)
        {
            PluginObject result;
            try
            {
                // Locking on the factory serializes creation, so two concurrent callers cannot
                // both see pluginResource as null and build two resources.
                Monitor.Enter(this);
                try
                {
                    // Assembly.CreateInstance returns null when the assembly has no type of that
                    // name; with need_plugin_resource false, that null is returned unchanged.
                    PluginObject instance = (PluginObject)this.thisAssembly.CreateInstance(this.className);
                    if (need_plugin_resource)
                    {
                        if (this.pluginResource == null)
                        {
                            // The first instance that needs a resource builds it; later instances'
                            // own CreatePluginResource is never called.
                            this.pluginResource = instance.CreatePluginResource();
                        }
                        instance.SetPluginResource(this.pluginResource);
                    }
                    result = instance;
                    return result;
                }
                finally
                {
                    Monitor.Exit(this);
                }
            }
            catch (Exception exception)
            {
                // Any failure, such as a wrong plugin type in the cast or an error from
                // CreatePluginResource, reaches callers as CriticalError wrapping the original
                // exception.
                throw new CriticalError("cannot create plugin instance.", exception);
            }
        }

        public virtual UIElement CreateIcon()
        {
            // Each icon request builds a fresh instance without a resource; nothing is cached.
            return this.CreateInstance(false).CreateIcon();
        }
    }

    public class FileSourcePluginFactory : PluginObjectFactory
    {
        private List<string> _ExtList;
        private int _priority;
        private int _integratedCodecPriority;
        // Methods
        public FileSourcePluginFactory(Assembly assembly, string class_name) : base(assembly, class_name)
        {
            // The cast happens outside CreateInstance, so a class of the wrong type raises
            // InvalidCastException rather than CriticalError. The values are copied once, and
            // later changes to these properties do not reach any plugin instance.
            FileSourceElement element = (FileSourceElement)this.CreateInstance(false);
            this.ExtList = element.CreateExtList();
            this.priority = element.defaultPriority;
            this.integratedCodecPriority = element.integratedCodecPriority;
        }

        // Properties
        public virtual List<string> ExtList
        {
            get
            {
                return this._ExtList;
            }
            set
            {
                this._ExtList = value;
            }
        }

        public virtual int priority
        {
            get
            {
                return this._priority;
            }
            set
            {
                this._priority = value;
            }
        }

        public virtual int integratedCodecPriority
        {
            get
            {
                return this._integratedCodecPriority;
            }
            set
            {
                this._integratedCodecPriority = value;
            }
        }
    }

    public class TextSourcePluginFactory : PluginObjectFactory
    {
        // Methods
        public TextSourcePluginFactory(Assembly assembly, string class_name) : base(assembly, class_name)
        {
            // The instance is discarded; the call only makes a creation failure surface as
            // CriticalError from this constructor.
            this.CreateInstance(false);
        }

    }

    public class EffectPluginFactory : PluginObjectFactory
    {
        private string _charCode;
        private readonly double _priority;
        private readonly EffectElementCategory _category;
        // Methods
        public EffectPluginFactory(Assembly assembly, string class_name, double priority, EffectElementCategory category) : base(assembly, class_name)
        {
            // Priority and category come from the caller, not the plugin; only charCode is read
            // from the plugin's Info.
            this._priority = priority;
            this._category = category;
            EffectElement element = (EffectElement)this.CreateInstance(false);
            this.charCode = element.Info.CharCode;
        }

        // Properties
        public virtual string charCode
        {
            get
            {
                return this._charCode;
            }
            set
            {
                this._charCode = value;
            }
        }

        public double Priority
        {
            get
            {
                return this._priority;
            }
        }

        public EffectElementCategory Category
        {
            get
            {
                return this._category;
            }
        }
    }

    public class CaptorPluginFactory : PluginObjectFactory
    {
        // Methods
        public CaptorPluginFactory(Assembly assembly, string class_name) : base(assembly, class_name)
        {
            // As in the text source factory, the instance is discarded.
            this.CreateInstance(false);
        }

    }
}
