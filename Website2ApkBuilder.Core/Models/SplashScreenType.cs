/*
 * Splash screen kinds; Default is 0 and None is numbered 2.
 */
namespace Website2ApkBuilder.Core.Models;

public enum SplashScreenType { Default, Image, None }
