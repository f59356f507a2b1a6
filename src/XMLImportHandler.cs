using System;
using System.Collections.Generic;
using System.Reflection;
using System.Xml;
using System.Data.Entity;
using EFCore.Properties;


namespace EFCore
{
    /// <summary>
    /// Базовый класс абстрактного обработчика XML-файлов импорта.
    /// </summary>
    public abstract class XMLImportHandler
    {
        private static List<XMLImportHandler> handlers;

        /// <summary>
        /// Условие допуска к импорту XML-файла.
        /// </summary>
        /// <param name="aDataSource">Данные обмена импортируемого файла.</param>
        /// <param name="aContext">Контекст импортирования данных файла.</param>
        /// <param name="aError">Возвращает описание ошибки в случае, если возвращаемое значение <c>false</c>.</param>
        protected abstract bool AllowImport(XmlDocument aDataSource, DbContext aContext, out string aError);

        static XMLImportHandler()
        {
            // The model check is registered before any AddHandler call can run, so it always runs
            // first.
            handlers = new List<XMLImportHandler>();
            //Зарегистрировать обработчиком по умолчанию соответствие модели данных
            XMLImportHandler.handlers.Add(new ModelMatchingHandler());
        }

        /// <summary>
        /// Обработать XML-документ импорта
        /// </summary>
        /// <param name="aDataSource">Импортируемый источник данных, занесенный в XML-документ.</param>
        /// <param name="aContext">Контекст импортирования XML-документа.</param>
        /// <param name="aError">Описание ошибки, в случае возникновения.</param>
        /// <returns>Исполнено / не исполнено.</returns>
        public static bool Handle(XmlDocument aDataSource, DbContext aContext, out string aError)
        {           
           // Handlers run in registration order, and the first refusal stops the loop, so aError
           // holds only that handler's message. The list is never empty because the static
           // constructor always adds the model check.
           foreach (XMLImportHandler h in XMLImportHandler.handlers)
                if (!h.AllowImport(aDataSource, aContext, out aError))
                    return false;
            // Reached only when every handler allowed the import.
            aError = String.Empty;
            return true;
        }

        /// <summary>
        /// Added handlers run after the model check, in the order they were added.
        /// </summary>
        public static void AddHandler(XMLImportHandler aHandler)
        {
            XMLImportHandler.handlers.Add(aHandler);
        }
    }

    /// <summary>
    /// Обработчик проверки импорта на базе запрета импорта при несовпадающих моделях данных.
    /// </summary>
    public class ModelMatchingHandler : XMLImportHandler
    {
        protected override bool AllowImport(XmlDocument aDataSource, DbContext aContext, out string aError)
        {
            // The DefaultAssembly attribute on the root element marks an exchange file. Its value
            // is parsed as a full assembly name.
            XmlAttribute exchangeAssemblyAttr = aDataSource.DocumentElement.Attributes["DefaultAssembly"];
            if (exchangeAssemblyAttr == null)
            {
                aError = Resources.NotDataExchangeFile;
                return false;
            }

            //Проверить соответствие импортируемой модели данных с помощью версии сборки обмена данных (должно совпадать имя и младшая версия должна быть равной или меньше, чем у сборки контекста данных aContext)
            AssemblyName exchangeAssembly = new System.Reflection.AssemblyName(exchangeAssemblyAttr.Value);
            // Names must match exactly, including case.
            if (exchangeAssembly.Name != aContext.GetType().Assembly.GetName().Name)
            {
                aError = Resources.DataModelMismatch;
                return false;
            }
            if (exchangeAssembly.Version.CompareTo(aContext.GetType().Assembly.GetName().Version) > 0)
            {
                aError = Resources.FileFromNewerVersion;
                return false;
            }

            aError = String.Empty;
            return true;
        }

    }
}
