/*
 * Holds the outcome of a label print request, either as success data (template, printer, report,
 * run parameters, report parameters and connection) or as an error flag with its message. Each
 * constructor fills only some fields, and the rest keep their defaults, so callers need to check
 * Error before they read the success fields.
 */
using CylaLia.LabelPrinting.Drivers;
using System;
using System.Collections.Generic;

namespace CylaLia.LabelPrintingProxy.Core
{
    public class Result
    {
        public string TemplateCode;
        public string PrinterCode;
        public Report ReportFile;
        /// <summary>
        /// Only the two constructors that take a message set this to true; every other constructor
        /// leaves it false.
        /// </summary>
        public bool Error;
        public string ErrorMessage;
        public RunParameters RunParameters;
        public string Connection;
        /// <summary>
        /// Only the six-argument constructor sets this, so it is null otherwise.
        /// </summary>
        public List<KeyValuePair<String,String>> ReportParameters;
        public Result(String printer, Report report)
        {
            PrinterCode = printer;
            ReportFile = report;
        }
        public Result(string templatecode, String printer, Report report, RunParameters rp)
        {
            TemplateCode = templatecode;
            PrinterCode = printer;
            ReportFile = report;
            RunParameters = rp;
        }

        public Result(string templatecode, String printer, Report report,RunParameters rp,List<KeyValuePair<String,String>> repPar,String conn)
        {
            TemplateCode = templatecode;
            PrinterCode = printer;
            ReportFile = report;
            RunParameters = rp;
            ReportParameters = repPar;
            Connection = conn;
        }

        public Result(String errormessage)
        {
            Error = true;
            ErrorMessage = errormessage;
        }

        public Result(String errormessage, RunParameters rp)
        {
            Error = true;
            ErrorMessage = errormessage;
            RunParameters = rp;
        }

        /// <summary>
        /// Leaves every field at its default, so Error is false and every reference is null.
        /// </summary>
        public Result()
        {

        }

    }
}
