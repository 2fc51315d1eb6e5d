/*
 * Enums for reading Xcode projects: build-phase file kinds and the token kinds found in project
 * file text.
 */
using System;

namespace UE.iOS.Xcode.PBX
{
	enum PBXFileType
	{
		NotBuildable,
		Framework,
		Source,
		Resource,
		CopyFile
	}

	enum TokenType
	{
		EOF,
		Invalid,
		String,
		QuotedString,
		Comment,
		Semicolon,
		Comma,
		Eq,
		LParen,
		RParen,
		LBrace,
		RBrace
	};
}
