// Replacement for the weaver of the ReactiveUI.Fody package, which the NuGet mirror does not serve, written from
// its callers: the view models (ReactiveObjects) mark auto-properties [Reactive] and expect them to notify.
// Fody runs this weaver after compilation. Each [Reactive] auto-property of an IReactiveObject gets the setter
//     set => this.RaiseAndSetIfChanged(ref <backing field>, value, "<Name>");
// so the change goes through ReactiveObject's own PropertyChanged and Changed (bindings and WhenAnyValue see it).
// A [Reactive] property with a hand-written body (it notifies by itself) or without a setter is left alone.
using System.Collections.Generic;
using System.Linq;
using Fody;
using Mono.Cecil;
using Mono.Cecil.Cil;

public class ModuleWeaver : BaseModuleWeaver
{
    const string ReactiveAttributeName = "ReactiveUI.Fody.Helpers.ReactiveAttribute";

    MethodReference raiseAndSetIfChanged;

    public override IEnumerable<string> GetAssembliesForScanning()
    {
        yield return "ReactiveUI";
    }

    public override void Execute()
    {
        foreach (var type in ModuleDefinition.GetTypes())
        {
            foreach (var property in type.Properties)
            {
                if (property.CustomAttributes.Any(a => a.AttributeType.FullName == ReactiveAttributeName))
                    Weave(type, property);
            }
        }
    }

    void Weave(TypeDefinition type, PropertyDefinition property)
    {
        var setter = property.SetMethod;
        var backingField = type.Fields.FirstOrDefault(f => f.Name == $"<{property.Name}>k__BackingField");
        if (setter == null || backingField == null || !IsCompilerGenerated(setter))
        {
            WriteInfo($"[Reactive] {type.FullName}.{property.Name} is not a settable auto-property: left as written.");
            return;
        }
        if (setter.IsStatic || !IsReactiveObject(type))
        {
            WriteError($"[Reactive] {type.FullName}.{property.Name}: the declaring type must be an IReactiveObject (ReactiveObject) and the property an instance property.", setter);
            return;
        }

        TypeReference self = type;
        FieldReference field = backingField;
        if (type.HasGenericParameters)
        {
            var instance = new GenericInstanceType(type);
            foreach (var parameter in type.GenericParameters)
                instance.GenericArguments.Add(parameter);
            self = instance;
            field = new FieldReference(backingField.Name, backingField.FieldType, instance);
        }

        var call = new GenericInstanceMethod(RaiseAndSetIfChanged());
        call.GenericArguments.Add(self);
        call.GenericArguments.Add(property.PropertyType);

        var body = setter.Body;
        body.Instructions.Clear();
        body.Variables.Clear();
        body.ExceptionHandlers.Clear();
        setter.DebugInformation.SequencePoints.Clear();
        var il = body.GetILProcessor();
        il.Emit(OpCodes.Ldarg_0);
        il.Emit(OpCodes.Ldarg_0);
        il.Emit(OpCodes.Ldflda, field);
        il.Emit(OpCodes.Ldarg_1);
        il.Emit(OpCodes.Ldstr, property.Name);
        il.Emit(OpCodes.Call, call);
        il.Emit(OpCodes.Pop);
        il.Emit(OpCodes.Ret);
    }

    // IReactiveObjectExtensions.RaiseAndSetIfChanged<TObj, TRet>(this TObj, ref TRet, TRet, string)
    MethodReference RaiseAndSetIfChanged()
    {
        if (raiseAndSetIfChanged == null)
        {
            var extensions = FindTypeDefinition("ReactiveUI.IReactiveObjectExtensions");
            var method = extensions.Methods.Single(m => m.Name == "RaiseAndSetIfChanged" && m.Parameters.Count == 4);
            raiseAndSetIfChanged = ModuleDefinition.ImportReference(method);
        }
        return raiseAndSetIfChanged;
    }

    static bool IsCompilerGenerated(MethodDefinition method) =>
        method.CustomAttributes.Any(a => a.AttributeType.FullName == "System.Runtime.CompilerServices.CompilerGeneratedAttribute");

    static bool IsReactiveObject(TypeDefinition type)
    {
        for (var current = type; current != null; current = current.BaseType?.Resolve())
        {
            if (current.Interfaces.Any(i => i.InterfaceType.FullName == "ReactiveUI.IReactiveObject"))
                return true;
        }
        return false;
    }
}
