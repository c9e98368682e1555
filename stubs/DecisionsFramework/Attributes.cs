// Stand-in for the host platform (DecisionsFramework): the attributes the module puts on its
// classes. They are inert markers here. Not the host's own code.
using System;

namespace DecisionsFramework.Data.ORMapper
{
    public class ORMEntityAttribute : Attribute { }

    public class ORMPrimaryKeyFieldAttribute : Attribute { }

    public class ORMFieldAttribute : Attribute { }
}

namespace DecisionsFramework.Design.ConfigurationStorage.Attributes
{
    public class WritableAttribute : Attribute { }

    public class WritableValueAttribute : Attribute { }
}

namespace DecisionsFramework.Design.Properties
{
    public class PropertyClassificationAttribute : Attribute
    {
        public PropertyClassificationAttribute(int order, string name, params string[] categories) { }
    }

    public class PropertyHiddenAttribute : Attribute
    {
        public PropertyHiddenAttribute(bool hidden = true) { }
    }

    public class ValidationRulesAttribute : Attribute { }
}

namespace DecisionsFramework.Design.Properties.Attributes
{
    public class BooleanPropertyHiddenAttribute : Attribute
    {
        public BooleanPropertyHiddenAttribute(string propertyName, bool hiddenWhen) { }
    }

    public class PropertyHiddenByValueAttribute : Attribute
    {
        public PropertyHiddenByValueAttribute(string propertyName, object value, bool hiddenWhenEqual) { }
    }

    public class PasswordTextAttribute : Attribute { }

    public enum SelectStringEditorType
    {
        Dropdown
    }

    public class SelectStringEditorAttribute : Attribute
    {
        public SelectStringEditorAttribute(string optionsPropertyName, SelectStringEditorType editorType, bool allowEmpty) { }
    }
}

namespace DecisionsFramework.ServiceLayer.Utilities
{
    public class RestrictEntityFolderAttribute : Attribute
    {
        public RestrictEntityFolderAttribute(string folderId) { }
    }

    public class ExportableAttribute : Attribute { }
}

namespace DecisionsFramework.Design.Flow.CoreSteps
{
    public class AutoRegisterStepAttribute : Attribute
    {
        public AutoRegisterStepAttribute(string name, string category) { }
    }
}
