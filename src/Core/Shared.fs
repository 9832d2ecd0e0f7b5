namespace Shared

type FileMetaData = { Size: int64 }

type EntryMetadata = { IsDirectory: bool; Size: int64 }

type ShareMember = { Name: string }

type EventType = Error of message: string * stackTrace: string

/// The icons of the window's toolbar.
type Icon =
    | Refresh
    | Download
