namespace GBAForge.UI;

// The state a library item shows at a glance.
internal enum ItemStatus { Ready, Warning, Error, Building, Built, Failed, Sending, OnPs3 }
