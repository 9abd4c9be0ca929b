// Stand-in for the platform's dynamic-form types: operation options and results, and the view a
// form plug-in sees.
using System.Collections.Generic;
using Kingdee.BOS.Orm;
using Kingdee.BOS.Orm.DataEntity;

namespace Kingdee.BOS.Orm
{
    public class OperateOption
    {
        private readonly Dictionary<string, object> variables = new Dictionary<string, object>();

        public static OperateOption Create()
        {
            return new OperateOption();
        }

        public void SetVariableValue(string name, object value)
        {
            variables[name] = value;
        }
    }
}

namespace Kingdee.BOS.Core.DynamicForm
{
    public interface IOperationResult
    {
        bool IsSuccess { get; set; }
        List<DynamicObject> SuccessDataEnity { get; }
        OperateResultCollection OperateResult { get; }
        List<ValidationErrorInfo> ValidationErrors { get; }
    }

    public class OperationResult : IOperationResult
    {
        public bool IsSuccess { get; set; } = true;
        public List<DynamicObject> SuccessDataEnity { get; } = new List<DynamicObject>();
        public OperateResultCollection OperateResult { get; } = new OperateResultCollection();
        public List<ValidationErrorInfo> ValidationErrors { get; } = new List<ValidationErrorInfo>();
    }

    public enum MessageType
    {
        Normal = 0,
        OperationResult = 1,
    }

    public class OperateResultCollection : List<OperateResult>
    {
    }

    /// <summary>The outcome of an operation on one object.</summary>
    public class OperateResult
    {
        public MessageType MessageType { get; set; }
        public object PKValue { get; set; }
        public string Name { get; set; }
        public string Message { get; set; }
        public bool SuccessStatus { get; set; }
        public int RowIndex { get; set; }
    }

    public class ValidationErrorInfo
    {
        public string Message { get; set; }
    }

    public static class OperateOptionUtils
    {
        public static void SetIgnoreWarning(OperateOption option, bool ignoreWarning)
        {
            option.SetVariableValue("IgnoreWarning", ignoreWarning);
        }

        public static void SetIsThrowValidationInfo(OperateOption option, bool flag)
        {
            option.SetVariableValue("IsThrowValidationInfo", flag);
        }
    }

    public class OpenParameter
    {
        public string FormId { get; set; }
    }

    public interface IDynamicFormView
    {
        IDynamicFormView ParentFormView { get; }
        OpenParameter OpenParameter { get; }
    }

    /// <summary>A form's view: the view it was opened from and the parameter it was opened with.</summary>
    public class DynamicFormView : IDynamicFormView
    {
        public IDynamicFormView ParentFormView { get; set; }
        public OpenParameter OpenParameter { get; set; }
    }
}
