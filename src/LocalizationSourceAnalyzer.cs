/*
 * Reports three kinds of problems with localization sources, using Roslyn analysis of every method
 * call and object creation in C# code. At the start of each compilation it looks up the
 * localization source type and the skip attribute, and it registers the operation callback only
 * when the source type exists. AnalyzeOperation checks whether a call is the type's Create method
 * or its constructor, then finds the context type. The context comes either from a single generic
 * type argument or from a typeof passed as the "type" argument. It then reads the "value" argument
 * and reports at most one diagnostic per call. The helpers walk outward through containing symbols
 * to find the skip attribute, the declaring type and the enclosing types a context may match.
 */
using System.Collections.Immutable;
using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.Diagnostics;
using Microsoft.CodeAnalysis.Operations;

namespace OrchardCore.Localization.Analyzers;

/// <summary>
/// Reports localization sources that have no context, that use a context other
/// than their declaring type, or whose value is not a compile-time constant.
/// </summary>
[DiagnosticAnalyzer(LanguageNames.CSharp)]
public sealed class LocalizationSourceAnalyzer : DiagnosticAnalyzer
{
    /// <summary>
    /// The localization source has no context.
    /// </summary>
    public const string MissingContextDiagnosticId = "OCLOC101";

    /// <summary>
    /// The localization source uses a type other than its declaring type or one
    /// of its enclosing types as its context.
    /// </summary>
    public const string ContextMismatchDiagnosticId = "OCLOC102";

    /// <summary>
    /// The value of the localization source is not a compile-time constant.
    /// </summary>
    public const string NonConstantValueDiagnosticId = "OCLOC103";

    /// <summary>
    /// These names are resolved once per compilation in InitializeCompilation; if the first cannot
    /// be resolved, no operation is ever analyzed.
    /// </summary>
    private const string LocalizationSourceMetadataName = "OrchardCore.Localization.LocalizationSource";
    private const string SkipAttributeMetadataName = "OrchardCore.Localization.SkipLocalizationExtractionAttribute";
    private const string Category = "Localization";
    private const string HelpLinkUri = "https://docs.orchardcore.net/en/latest/reference/modules/Localize/#analyzer-rules";

    /// <summary>
    /// Cap on the value preview shown in messages: longer values become 39 characters plus an
    /// ellipsis, so a preview never exceeds 40 characters.
    /// </summary>
    private const int PreviewLength = 40;

    /// <summary>
    /// Message arguments are the value preview and the declaring type name, or "T" when no
    /// enclosing type is found.
    /// </summary>
    private static readonly DiagnosticDescriptor s_missingContextRule = new(
        id: MissingContextDiagnosticId,
        title: "Localization source has no context",
        messageFormat: "The localization source '{0}' has no context, so it is not extracted to translation templates. Declare it with LocalizationSource.Create<{1}>(...) or pass typeof({1}).",
        category: Category,
        defaultSeverity: DiagnosticSeverity.Warning,
        isEnabledByDefault: true,
        """
A localization source without a context is only translated by a context-free PO entry, and source extraction skips it. Use the declaring type as the context, like IStringLocalizer<T> does, so the value is extracted under that msgctxt and translated at display time.
""",
        helpLinkUri: HelpLinkUri);

    /// <summary>
    /// Info severity; the arguments are the value preview, the context type name and the declaring
    /// type name.
    /// </summary>
    private static readonly DiagnosticDescriptor s_contextMismatchRule = new(
        id: ContextMismatchDiagnosticId,
        title: "Localization source context differs from the declaring type",
        messageFormat: "The localization source '{0}' uses '{1}' as its context instead of the declaring type '{2}'",
        category: Category,
        defaultSeverity: DiagnosticSeverity.Info,
        isEnabledByDefault: true,
        """
By convention, a localization source uses the type that declares it as its context, which is where translators expect to find it. Sharing another type's context is legitimate when the strings belong together; this rule only points out the difference.
""",
        helpLinkUri: HelpLinkUri);

    /// <summary>
    /// Has no message arguments and is reported at the value expression itself, not at the whole
    /// call.
    /// </summary>
    private static readonly DiagnosticDescriptor s_nonConstantValueRule = new(
        id: NonConstantValueDiagnosticId,
        title: "Localization source value is not a constant",
        messageFormat: "The value of the localization source is not a compile-time constant, so it cannot be extracted to translation templates",
        category: Category,
        defaultSeverity: DiagnosticSeverity.Warning,
        isEnabledByDefault: true,
        """
Source extraction only collects compile-time constant values. Pass a constant, or mark a member that forwards values declared elsewhere with [SkipLocalizationExtraction].
""",
        helpLinkUri: HelpLinkUri);

    /// <inheritdoc />
    public override ImmutableArray<DiagnosticDescriptor> SupportedDiagnostics
        => ImmutableArray.Create(s_missingContextRule, s_contextMismatchRule, s_nonConstantValueRule);

    /// <inheritdoc />
    public override void Initialize(AnalysisContext context)
    {
        // Generated code is not analyzed.
        context.ConfigureGeneratedCodeAnalysis(GeneratedCodeAnalysisFlags.None);
        // Concurrent execution fits here because every callback uses only locals and the symbols
        // captured at compilation start, with no mutable fields.
        context.EnableConcurrentExecution();
        context.RegisterCompilationStartAction(InitializeCompilation);
    }

    /// <summary>
    /// Resolving both types here means the lookups run once per compilation, not once per
    /// operation. The skip attribute type may be null, and IsSkipped then skips nothing.
    /// </summary>
    private static void InitializeCompilation(CompilationStartAnalysisContext context)
    {
        // Nothing to analyze when the compilation does not know the localization source type.
        var sourceType = context.Compilation.GetTypeByMetadataName(LocalizationSourceMetadataName);
        if (sourceType == null)
        {
            return;
        }

        var skipAttributeType = context.Compilation.GetTypeByMetadataName(SkipAttributeMetadataName);

        // A source is created either through the Create method or through the constructor.
        context.RegisterOperationAction(
            operationContext => AnalyzeOperation(operationContext, sourceType, skipAttributeType),
            OperationKind.Invocation,
            OperationKind.ObjectCreation);
    }

    /// <summary>
    /// The outcome is decided in order: match the call, honor the skip attribute, find the value,
    /// resolve the context, then choose missing-context, non-constant or mismatch.
    /// </summary>
    private static void AnalyzeOperation(
        OperationAnalysisContext context, INamedTypeSymbol sourceType, INamedTypeSymbol? skipAttributeType)
    {
        ImmutableArray<IArgumentOperation> arguments;
        ITypeSymbol? contextType = null;
        SyntaxNode? contextSyntax = null;
        switch (context.Operation)
        {
            // This matches every overload named Create on the source type. Only a generic overload
            // with exactly one type argument supplies the context directly; other overloads fall
            // through to the typeof check below.
            case IInvocationOperation
            {
                TargetMethod: { Name: "Create" } targetMethod,
            } invocation
            when SymbolEqualityComparer.Default.Equals(targetMethod.ContainingType, sourceType):
                arguments = invocation.Arguments;
                if (targetMethod.IsGenericMethod && targetMethod.TypeArguments.Length == 1)
                {
                    contextType = targetMethod.TypeArguments[0];
                    contextSyntax = invocation.Syntax;
                }
                break;

            // A constructor call has no generic context, so contextType stays null and the "type"
            // argument decides the context.
            case IObjectCreationOperation { } creation
            when SymbolEqualityComparer.Default.Equals(creation.Type, sourceType):
                arguments = creation.Arguments;
                break;

            // Calls and creations of any other type are ignored.
            default:
                return;
        }

        // The skip check runs only after a call has matched, so attribute lookups happen just for
        // localization sources.
        if (IsSkipped(context.ContainingSymbol, skipAttributeType))
        {
            return;
        }

        // Arguments are found by parameter name, so positional and named forms both work; an
        // overload without a "value" parameter is never reported.
        var valueOperation = arguments.FirstOrDefault(
                argument => argument.Parameter?.Name == "value")?.Value;
        if (valueOperation == null)
        {
            return;
        }

        // Without a generic context type, a typeof(T) passed as the type
        // argument provides the context.
        var missingContext = false;
        if (contextType is null)
        {
            var typeArgument = arguments.FirstOrDefault(
                argument => argument.Parameter?.Name == "type");
            // The argument provides a context only when it is written explicitly and is not a
            // constant null. For example, new LocalizationSource("Hello") with "type" omitted, or
            // with null passed, counts as a missing context.
            if (typeArgument is
                {
                    ArgumentKind: not ArgumentKind.DefaultValue,
                    Value.ConstantValue: not { HasValue: true, Value: null },
                })
            {
                // Any other expression, such as a variable holding a Type, ends the analysis
                // without a diagnostic.
                if (Unwrap(typeArgument.Value) is ITypeOfOperation typeOfOperation)
                {
                    contextType = typeOfOperation.TypeOperand;
                    contextSyntax = typeOfOperation.Syntax;
                }
                else
                {
                    // The context type is only known at runtime.
                    return;
                }
            }
            else
            {
                missingContext = true;
            }
        }

        // This holds the literal only for a constant string; a constant null or a non-constant
        // expression yields null.
        var value = valueOperation.ConstantValue is { HasValue: true, Value: string literal } ? literal : null;

        if (missingContext)
        {
            // A missing context is only reported for a non-blank constant value.
            if (!string.IsNullOrWhiteSpace(value))
            {
                var declaringType = GetDeclaringType(context.ContainingSymbol);
                context.ReportDiagnostic(
                    Diagnostic.Create(
                        s_missingContextRule,
                        context.Operation.Syntax.GetLocation(),
                        Preview(value),
                        declaringType?.Name ?? "T"));
            }

            return;
        }

        // A value that is not a compile-time constant cannot be extracted.
        if (value == null)
        {
            // A constant null has HasValue set, so passing null reports nothing; only a truly
            // non-constant expression, such as a local variable, is reported.
            if (valueOperation.ConstantValue is not { HasValue: true })
            {
                context.ReportDiagnostic(
                    Diagnostic.Create(s_nonConstantValueRule, valueOperation.Syntax.GetLocation()));
            }

            return;
        }

        var declaring = GetDeclaringType(context.ContainingSymbol);
        // A mismatch is checked only for a constant string value with both types known. The
        // location prefers the typeof expression or the generic Create call.
        if (declaring != null && contextType != null && !IsDeclaringContext(contextType, declaring))
        {
            context.ReportDiagnostic(
                Diagnostic.Create(
                    s_contextMismatchRule,
                    (contextSyntax ?? context.Operation.Syntax).GetLocation(),
                    Preview(value),
                    contextType.Name,
                    declaring.Name));
        }
    }

    /// <summary>
    /// Walks outward from the analyzed member, through method, type, outer types and namespaces,
    /// and returns true at the first symbol that carries the attribute.
    /// </summary>
    private static bool IsSkipped(ISymbol symbol, INamedTypeSymbol? skipAttributeType)
    {
        if (skipAttributeType is null)
        {
            return false;
        }

        // The attribute applies to the marked symbol and to everything it encloses.
        while (symbol != null)
        {
            foreach (var attribute in symbol.GetAttributes())
            {
                if (SymbolEqualityComparer.Default.Equals(attribute.AttributeClass, skipAttributeType))
                {
                    return true;
                }
            }

            symbol = symbol.ContainingSymbol;
        }

        return false;
    }

    /// <summary>
    /// Comparing original definitions lets a constructed generic context, such as Outer&lt;int&gt;,
    /// match a declaring Outer&lt;T&gt;. For example, a source in Outer.Inner whose context is
    /// Outer returns true on the second step.
    /// </summary>
    private static bool IsDeclaringContext(ITypeSymbol contextType, INamedTypeSymbol declaringType)
    {
        // A source declared in a nested type may use any of its enclosing
        // types as its context.
        for (var type = declaringType; type != null; type = type.ContainingType)
        {
            if (SymbolEqualityComparer.Default.Equals(
                    type.OriginalDefinition, contextType.OriginalDefinition))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Delegate types are passed over, so the walk continues to the type that encloses them; null
    /// means there is no enclosing named type.
    /// </summary>
    private static INamedTypeSymbol? GetDeclaringType(ISymbol? symbol)
    {
        // The nearest enclosing type that is not a delegate declares the source.
        while (symbol != null)
        {
            if (symbol is INamedTypeSymbol { TypeKind: not TypeKind.Delegate } type)
            {
                return type;
            }

            symbol = symbol.ContainingSymbol;
        }

        return null;
    }

    /// <summary>
    /// The loop strips every nested conversion, so typeof(Foo) passed to an object parameter is
    /// still recognized by the caller.
    /// </summary>
    private static IOperation Unwrap(IOperation operation)
    {
        // A conversion of the typeof argument (e.g. to object) wraps it in a
        // conversion operation.
        while (operation is IConversionOperation conversion)
        {
            operation = conversion.Operand;
        }

        return operation;
    }

    private static string Preview(string value)
    {
        // Line breaks become spaces so the message stays on one line; a 50-character value becomes
        // its first 39 characters plus "…".
        var flattened = value.Replace('\r', ' ').Replace('\n', ' ');
        return flattened.Length > PreviewLength ? flattened.Substring(0, PreviewLength - 1) + "…" : flattened;
    }
}
