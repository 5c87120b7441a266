/*
 * Loads a plugin from an assembly stored as a file in the form template, creates the named type
 * and registers it with Commands. Execute first reads the whole template file into memory and
 * loads it as an assembly, then creates the type by name and checks that it is a qRulesPlugin.
 * Each step reports its own error, and registration happens only after all of them pass.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Norrevik.Tools.RulesLibrary.Plugins;

namespace Norrevik.Tools.RulesLibrary
{
    internal class LoadPlugin : CommandStarter
    {
        protected override IEnumerable<QRulesParameter> RequiredParameters
        {
            get
            {
                return new QRulesParameterSet
                    {
                        {PARAM_FILENAME, "The name of the file from which the assembly should be loaded."},
                        {PARAM_TYPE, "The name of the type that implements the qRulesPlugin interface." }
                    };
            }
        }

        protected override ICommandResult Execute()
        {
            var fileName = Commands.GetParamValue(PARAM_FILENAME, null);
            var typeName = Commands.GetParamValue(PARAM_TYPE, null);

            var pluginAssembly = TryLoadAssemblyFromTemplateFile(fileName);
            var pluginObj = TryGetPluginInstance(pluginAssembly, typeName);

            Commands.RegisterPlugin(pluginObj);

            return CommandResult.Succeeded;
        }

        private qRulesPlugin TryGetPluginInstance(Assembly pluginAssembly, string typeName)
        {
            // CreateInstance returns null when the assembly has no type of that name, which the
            // check below turns into an exception; exceptions from creating the instance are
            // reported with their message through the callback.
            var obj = Commands.TryFunction(() => pluginAssembly.CreateInstance(typeName),
                e => string.Format("An error occurred creating an instance of type '{0}': {1}", typeName, e.Message));
            if (obj == null)
            {
                throw new RulesLibraryException(string.Format("Failed to instantiate an instance of type '{0}'.", typeName));
            }

            // The cast uses as, so a type that exists but is not a qRulesPlugin gets its own
            // message.
            var plugin = obj as qRulesPlugin;
            if (plugin == null)
            {
                throw new RulesLibraryException(string.Format("The type '{0}' could not be converted to a qRulesPlugin.", typeName));
            }

            return plugin;
        }

        private static Assembly TryLoadAssemblyFromTemplateFile(string fileName)
        {
            return Commands.TryFunction(
                () => LoadAssemblyFromTemplateFile(fileName),
                string.Format("An error occurred loading an assembly from the file '{0}'.", fileName));
        }

        private static Assembly LoadAssemblyFromTemplateFile(string fileName)
        {
            var formCtx = Commands.GetTemplateFile(fileName);
            byte[] bytes;
            // Disposing the BinaryReader also closes the template file stream.
            using (var reader = new BinaryReader(formCtx))
            {
                // The whole stream is read in one call sized by its Length, so the assembly is
                // loaded from bytes rather than from a path on disk.
                bytes = reader.ReadBytes((int)formCtx.Length);
            }

            var assy = Assembly.Load(bytes);
            return assy;
        }
    }
}
