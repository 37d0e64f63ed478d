/*
 * Log entry levels; Info is 0, and Debug is numbered last at 4.
 */
namespace Website2ApkBuilder.Core.Models;

public enum LogLevel { Info, Success, Warning, Error, Debug }
