/*
 * Each class adapts one IDataGateway operation to the dispatcher's IOperationInvoker form.
 * InvokeAsync casts the service instance to IDataGateway and unpacks the positional inputs array
 * into typed arguments. It then calls the matching method synchronously and wraps the return
 * value, plus an empty outputs array, in an already-completed ValueTask. AllocateInputs sizes the
 * inputs array so its length equals the number of indices InvokeAsync reads. Each static
 * RegisterOperationInvoker adds a new instance through DispatchOperationRuntimeHelpers, keyed by a
 * string naming the interface method and its parameter types.
 */
#pragma warning disable

namespace CoreWCF.Dispatcher
{
    /// <summary>
    /// GetServerInfo takes no parameters, so InvokeAsync never reads inputs.
    /// </summary>
    internal sealed class ServerInfoOperationInvoker : IOperationInvoker
    {
        public System.Threading.Tasks.ValueTask<System.ValueTuple<object, object[]>> InvokeAsync(object instance, object[] inputs)
        {
            // The cast throws InvalidCastException if instance does not implement IDataGateway.
            // Because the call is synchronous, the work is finished before the ValueTask is built.
            var result = ((global::Restaurant.Contracts.IDataGateway)instance).GetServerInfo();
            // None of these operations has out or ref parameters, so the outputs half of the
            // returned tuple is always a zero-length array.
            var outputs = AllocateOutputs();
            return new System.Threading.Tasks.ValueTask<System.ValueTuple<object, object[]>>((result, outputs));
        }

        /// <summary>
        /// Array.Empty hands back one cached zero-length array, so a parameterless call allocates
        /// no inputs array.
        /// </summary>
        public object[] AllocateInputs() => System.Array.Empty<object>();

        private object[] AllocateOutputs() => System.Array.Empty<object>();

        internal static void RegisterOperationInvoker()
        {
            // The key spells out the full interface method with its parameter list, here empty, so
            // each overload would get its own entry.
            DispatchOperationRuntimeHelpers.RegisterOperationInvoker("Restaurant.Contracts.IDataGateway.GetServerInfo()", new global::CoreWCF.Dispatcher.ServerInfoOperationInvoker());
        }
    }
    /// <summary>
    /// Same shape as ServerInfoOperationInvoker; the value returned by OpenConnection is passed
    /// back boxed as the operation result.
    /// </summary>
    internal sealed class OpenConnectionOperationInvoker : IOperationInvoker
    {
        public System.Threading.Tasks.ValueTask<System.ValueTuple<object, object[]>> InvokeAsync(object instance, object[] inputs)
        {
            var result = ((global::Restaurant.Contracts.IDataGateway)instance).OpenConnection();
            var outputs = AllocateOutputs();
            return new System.Threading.Tasks.ValueTask<System.ValueTuple<object, object[]>>((result, outputs));
        }

        public object[] AllocateInputs() => System.Array.Empty<object>();

        private object[] AllocateOutputs() => System.Array.Empty<object>();

        internal static void RegisterOperationInvoker()
        {
            DispatchOperationRuntimeHelpers.RegisterOperationInvoker("Restaurant.Contracts.IDataGateway.OpenConnection()", new global::CoreWCF.Dispatcher.OpenConnectionOperationInvoker());
        }
    }
    internal sealed class CloseConnectionOperationInvoker : IOperationInvoker
    {
        public System.Threading.Tasks.ValueTask<System.ValueTuple<object, object[]>> InvokeAsync(object instance, object[] inputs)
        {
            // A null slot becomes default(Guid), which is Guid.Empty, instead of failing the
            // unboxing cast. A non-null value of another type still throws InvalidCastException.
            var arg0 = inputs[0] == null ? default : (global::System.Guid)inputs[0];
            ((global::Restaurant.Contracts.IDataGateway)instance).CloseConnection(arg0);
            var outputs = AllocateOutputs();
            // CloseConnection returns void, so null fills the result half of the tuple.
            return new System.Threading.Tasks.ValueTask<System.ValueTuple<object, object[]>>((null, outputs));
        }

        /// <summary>
        /// One slot, matching the single index inputs[0] read in InvokeAsync; a shorter array would
        /// make that read throw IndexOutOfRangeException.
        /// </summary>
        public object[] AllocateInputs() => new object[1];

        private object[] AllocateOutputs() => System.Array.Empty<object>();

        internal static void RegisterOperationInvoker()
        {
            DispatchOperationRuntimeHelpers.RegisterOperationInvoker("Restaurant.Contracts.IDataGateway.CloseConnection(System.Guid)", new global::CoreWCF.Dispatcher.CloseConnectionOperationInvoker());
        }
    }
    /// <summary>
    /// Same one-Guid, no-result pattern as CloseConnectionOperationInvoker, applied to
    /// BeginTransaction.
    /// </summary>
    internal sealed class BeginTransactionOperationInvoker : IOperationInvoker
    {
        public System.Threading.Tasks.ValueTask<System.ValueTuple<object, object[]>> InvokeAsync(object instance, object[] inputs)
        {
            var arg0 = inputs[0] == null ? default : (global::System.Guid)inputs[0];
            ((global::Restaurant.Contracts.IDataGateway)instance).BeginTransaction(arg0);
            var outputs = AllocateOutputs();
            return new System.Threading.Tasks.ValueTask<System.ValueTuple<object, object[]>>((null, outputs));
        }

        public object[] AllocateInputs() => new object[1];

        private object[] AllocateOutputs() => System.Array.Empty<object>();

        internal static void RegisterOperationInvoker()
        {
            DispatchOperationRuntimeHelpers.RegisterOperationInvoker("Restaurant.Contracts.IDataGateway.BeginTransaction(System.Guid)", new global::CoreWCF.Dispatcher.BeginTransactionOperationInvoker());
        }
    }
    /// <summary>
    /// One Guid argument and no result, as with BeginTransactionOperationInvoker, but calling
    /// CommitTransaction.
    /// </summary>
    internal sealed class CommitTransactionOperationInvoker : IOperationInvoker
    {
        public System.Threading.Tasks.ValueTask<System.ValueTuple<object, object[]>> InvokeAsync(object instance, object[] inputs)
        {
            var arg0 = inputs[0] == null ? default : (global::System.Guid)inputs[0];
            ((global::Restaurant.Contracts.IDataGateway)instance).CommitTransaction(arg0);
            var outputs = AllocateOutputs();
            return new System.Threading.Tasks.ValueTask<System.ValueTuple<object, object[]>>((null, outputs));
        }

        public object[] AllocateInputs() => new object[1];

        private object[] AllocateOutputs() => System.Array.Empty<object>();

        internal static void RegisterOperationInvoker()
        {
            DispatchOperationRuntimeHelpers.RegisterOperationInvoker("Restaurant.Contracts.IDataGateway.CommitTransaction(System.Guid)", new global::CoreWCF.Dispatcher.CommitTransactionOperationInvoker());
        }
    }
    /// <summary>
    /// One Guid argument and no result, calling RollbackTransaction.
    /// </summary>
    internal sealed class RollbackTransactionOperationInvoker : IOperationInvoker
    {
        public System.Threading.Tasks.ValueTask<System.ValueTuple<object, object[]>> InvokeAsync(object instance, object[] inputs)
        {
            var arg0 = inputs[0] == null ? default : (global::System.Guid)inputs[0];
            ((global::Restaurant.Contracts.IDataGateway)instance).RollbackTransaction(arg0);
            var outputs = AllocateOutputs();
            return new System.Threading.Tasks.ValueTask<System.ValueTuple<object, object[]>>((null, outputs));
        }

        public object[] AllocateInputs() => new object[1];

        private object[] AllocateOutputs() => System.Array.Empty<object>();

        internal static void RegisterOperationInvoker()
        {
            DispatchOperationRuntimeHelpers.RegisterOperationInvoker("Restaurant.Contracts.IDataGateway.RollbackTransaction(System.Guid)", new global::CoreWCF.Dispatcher.RollbackTransactionOperationInvoker());
        }
    }
    internal sealed class ExecuteNonQueryOperationInvoker : IOperationInvoker
    {
        public System.Threading.Tasks.ValueTask<System.ValueTuple<object, object[]>> InvokeAsync(object instance, object[] inputs)
        {
            // As in the single-argument invokers, a missing first argument turns into Guid.Empty.
            var arg0 = inputs[0] == null ? default : (global::System.Guid)inputs[0];
            // A reference-type argument needs no default, so a null string is passed through
            // unchanged.
            var arg1 = inputs[1] == null ? null : (string)inputs[1];
            // A null parameter array stays null rather than becoming an empty array, so
            // ExecuteNonQuery itself must cope with null.
            var arg2 = inputs[2] == null ? null : (global::Restaurant.Contracts.GatewayParameter[])inputs[2];
            // For inputs {g, s, null}, this calls ExecuteNonQuery(g, s, null) and returns its
            // boxed value.
            var result = ((global::Restaurant.Contracts.IDataGateway)instance).ExecuteNonQuery(arg0, arg1, arg2);
            var outputs = AllocateOutputs();
            return new System.Threading.Tasks.ValueTask<System.ValueTuple<object, object[]>>((result, outputs));
        }

        /// <summary>
        /// Three slots for indices 0 to 2. The dispatcher fills them in parameter order before
        /// InvokeAsync reads them.
        /// </summary>
        public object[] AllocateInputs() => new object[3];

        private object[] AllocateOutputs() => System.Array.Empty<object>();

        internal static void RegisterOperationInvoker()
        {
            // The key lists System.Guid, string and the GatewayParameter array type, in the
            // method's parameter order.
            DispatchOperationRuntimeHelpers.RegisterOperationInvoker("Restaurant.Contracts.IDataGateway.ExecuteNonQuery(System.Guid, string, Restaurant.Contracts.GatewayParameter[])", new global::CoreWCF.Dispatcher.ExecuteNonQueryOperationInvoker());
        }
    }
    /// <summary>
    /// Same three-argument unpacking as ExecuteNonQueryOperationInvoker, but calling ExecuteScalar.
    /// </summary>
    internal sealed class ExecuteScalarOperationInvoker : IOperationInvoker
    {
        public System.Threading.Tasks.ValueTask<System.ValueTuple<object, object[]>> InvokeAsync(object instance, object[] inputs)
        {
            var arg0 = inputs[0] == null ? default : (global::System.Guid)inputs[0];
            var arg1 = inputs[1] == null ? null : (string)inputs[1];
            var arg2 = inputs[2] == null ? null : (global::Restaurant.Contracts.GatewayParameter[])inputs[2];
            // ExecuteScalar's value goes back unchanged as the operation result, including null if
            // the method returns null.
            var result = ((global::Restaurant.Contracts.IDataGateway)instance).ExecuteScalar(arg0, arg1, arg2);
            var outputs = AllocateOutputs();
            return new System.Threading.Tasks.ValueTask<System.ValueTuple<object, object[]>>((result, outputs));
        }

        /// <summary>
        /// Three slots, one per argument read in InvokeAsync.
        /// </summary>
        public object[] AllocateInputs() => new object[3];

        private object[] AllocateOutputs() => System.Array.Empty<object>();

        internal static void RegisterOperationInvoker()
        {
            DispatchOperationRuntimeHelpers.RegisterOperationInvoker("Restaurant.Contracts.IDataGateway.ExecuteScalar(System.Guid, string, Restaurant.Contracts.GatewayParameter[])", new global::CoreWCF.Dispatcher.ExecuteScalarOperationInvoker());
        }
    }
    /// <summary>
    /// Same three-argument unpacking again, this time for Fill.
    /// </summary>
    internal sealed class FillOperationInvoker : IOperationInvoker
    {
        public System.Threading.Tasks.ValueTask<System.ValueTuple<object, object[]>> InvokeAsync(object instance, object[] inputs)
        {
            var arg0 = inputs[0] == null ? default : (global::System.Guid)inputs[0];
            var arg1 = inputs[1] == null ? null : (string)inputs[1];
            var arg2 = inputs[2] == null ? null : (global::Restaurant.Contracts.GatewayParameter[])inputs[2];
            // Whatever Fill returns becomes the operation result; no outputs are produced.
            var result = ((global::Restaurant.Contracts.IDataGateway)instance).Fill(arg0, arg1, arg2);
            var outputs = AllocateOutputs();
            return new System.Threading.Tasks.ValueTask<System.ValueTuple<object, object[]>>((result, outputs));
        }

        /// <summary>
        /// Three slots, matching Fill's three parameters.
        /// </summary>
        public object[] AllocateInputs() => new object[3];

        private object[] AllocateOutputs() => System.Array.Empty<object>();

        internal static void RegisterOperationInvoker()
        {
            // Registered under the Fill signature with the same parameter types as ExecuteNonQuery
            // and ExecuteScalar; only the method name in the key tells the three apart.
            DispatchOperationRuntimeHelpers.RegisterOperationInvoker("Restaurant.Contracts.IDataGateway.Fill(System.Guid, string, Restaurant.Contracts.GatewayParameter[])", new global::CoreWCF.Dispatcher.FillOperationInvoker());
        }
    }
}
