/*
 * Declares collection-channel and platform-activity enumerations, each defaulting to Unknown.
 */
using System.Text.Json;

namespace ControlCfdiFiscal.Core.Platforms;
public enum CollectionChannel { Unknown, Platform, DirectCustomer }
public enum PlatformActivity { Unknown, TransportDelivery, Lodging, GoodsServices }
