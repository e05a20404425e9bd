namespace ElneRel.Remote;

/// <summary>
/// Les avis de licences livrés avec ElneRel Remote : les composants libres de chaque programme
/// (« remote-linux », « remote-windows ») et le texte de leurs licences.
/// </summary>
public static class AvisLicences
{
    /// <summary>Un composant libre : son nom, sa version, sa licence (identifiant SPDX), son copyright, son adresse.</summary>
    public sealed record Composant(string Nom, string Version, string Licence, string Copyright, string Url, string? Remarque = null);

    /// <summary>Les composants de l'application et du relais qu'elle embarque, communs aux deux programmes.</summary>
    private static readonly Composant[] Communs =
    [
        new(".NET", "10", "MIT", "Copyright (c) .NET Foundation and Contributors", "https://github.com/dotnet/runtime"),
        new("Avalonia", "12.1.6", "MIT", "Copyright (c) 2013-2026 The AvaloniaUI Project", "https://github.com/AvaloniaUI/Avalonia"),
        new("AvaloniaEdit", "12.0.0", "MIT", "Copyright (c) 2017-2026 The AvaloniaUI Project", "https://github.com/AvaloniaUI/AvaloniaEdit",
            "L'éditeur PowerShell du mode expert."),
        new("Inter", "4.0", "OFL-1.1", "Copyright (c) 2016 The Inter Project Authors", "https://github.com/rsms/inter",
            "La police de l'interface, livrée par Avalonia.Fonts.Inter (MIT)."),
        new("SkiaSharp", "3.119.4", "MIT", "Copyright (c) Microsoft Corporation", "https://github.com/mono/SkiaSharp"),
        new("Skia", "m119", "BSD-3-Clause", "Copyright (c) 2011 Google Inc.", "https://skia.org", "Le moteur de dessin natif de SkiaSharp."),
        new("HarfBuzzSharp", "8.3.1.3", "MIT", "Copyright (c) Microsoft Corporation", "https://github.com/mono/SkiaSharp"),
        new("QRCoder", "1.8.1", "MIT", "Copyright (c) 2013-2025 Raffael Herrmann, 2024-2025 Shane Krueger", "https://github.com/Shane32/QRCoder"),
        new("Concentus", "2.2.3", "BSD-3-Clause", "Copyright (c) Skype Limited, Xiph.Org Foundation, CSIRO, Microsoft Corporation, Jean-Marc Valin, Gregory Maxwell, Mark Borgerding, Timothy B. Terriberry, Logan Stromberg",
            "https://github.com/lostromb/concentus", "Le son Opus de la prise en main."),
        new("Spectre.Console", "0.57.2", "MIT", "Copyright (c) Patrik Svensson, Phil Scott, Nils Andresen, Cédric Luthi", "https://github.com/spectreconsole/spectre.console"),
        new("Entity Framework Core", "10.0.15", "MIT", "Copyright (c) .NET Foundation and Contributors", "https://github.com/dotnet/efcore"),
        new("Npgsql", "10.0.3", "PostgreSQL", "Copyright (c) 2002-2025, Npgsql", "https://github.com/npgsql/npgsql"),
        new("Npgsql.EntityFrameworkCore.PostgreSQL", "10.0.3", "PostgreSQL", "Copyright (c) 2002-2025, Npgsql", "https://github.com/npgsql/efcore.pg"),
        new("Microsoft.Extensions.Hosting", "11.0.0", "MIT", "Copyright (c) .NET Foundation and Contributors", "https://github.com/dotnet/runtime"),
        new("System.Drawing.Common", "11.0.0", "MIT", "Copyright (c) .NET Foundation and Contributors", "https://github.com/dotnet/winforms"),
        new("System.Security.Cryptography.ProtectedData", "11.0.0", "MIT", "Copyright (c) .NET Foundation and Contributors", "https://github.com/dotnet/runtime"),
    ];

    private static readonly Composant[] Linux =
    [
        new("Tmds.DBus.Protocol", "0.94.1", "MIT", "Copyright (c) Tom Deseyn", "https://github.com/tmds/Tmds.DBus",
            "Le bus D-Bus du bureau Linux, par Avalonia."),
    ];

    private static readonly Composant[] Windows =
    [
        new("NAudio", "3.3.0", "MIT", "Copyright (c) Mark Heath", "https://github.com/naudio/NAudio", "La sortie son sous Windows."),
        new("MicroCom.Runtime", "0.11.6", "MIT", "Copyright (c) 2021 Nikita Tsukanov", "https://github.com/kekekeks/MicroCom"),
    ];

    /// <summary>Les composants du programme, triés par nom ; un programme inconnu est une erreur de lecture.</summary>
    public static IReadOnlyList<Composant> Lire(string programme)
    {
        var propres = programme switch
        {
            "remote-linux" => Linux,
            "remote-windows" => Windows,
            _ => throw new InvalidDataException($"aucun avis de licences pour « {programme} »"),
        };
        return [.. Communs.Concat(propres).OrderBy(c => c.Nom, StringComparer.OrdinalIgnoreCase)];
    }

    /// <summary>Le texte complet d'une licence, par son identifiant SPDX ; vide pour une licence inconnue.</summary>
    public static string Texte(string licence) => licence switch
    {
        "MIT" => Mit,
        "BSD-3-Clause" => Bsd3,
        "PostgreSQL" => PostgreSql,
        "OFL-1.1" => Ofl,
        _ => "",
    };

    private const string Mit = """
        Permission is hereby granted, free of charge, to any person obtaining a copy
        of this software and associated documentation files (the "Software"), to deal
        in the Software without restriction, including without limitation the rights
        to use, copy, modify, merge, publish, distribute, sublicense, and/or sell
        copies of the Software, and to permit persons to whom the Software is
        furnished to do so, subject to the following conditions:

        The above copyright notice and this permission notice shall be included in all
        copies or substantial portions of the Software.

        THE SOFTWARE IS PROVIDED "AS IS", WITHOUT WARRANTY OF ANY KIND, EXPRESS OR
        IMPLIED, INCLUDING BUT NOT LIMITED TO THE WARRANTIES OF MERCHANTABILITY,
        FITNESS FOR A PARTICULAR PURPOSE AND NONINFRINGEMENT. IN NO EVENT SHALL THE
        AUTHORS OR COPYRIGHT HOLDERS BE LIABLE FOR ANY CLAIM, DAMAGES OR OTHER
        LIABILITY, WHETHER IN AN ACTION OF CONTRACT, TORT OR OTHERWISE, ARISING FROM,
        OUT OF OR IN CONNECTION WITH THE SOFTWARE OR THE USE OR OTHER DEALINGS IN THE
        SOFTWARE.
        """;

    private const string Bsd3 = """
        Redistribution and use in source and binary forms, with or without
        modification, are permitted provided that the following conditions are met:

        1. Redistributions of source code must retain the above copyright notice, this
           list of conditions and the following disclaimer.

        2. Redistributions in binary form must reproduce the above copyright notice,
           this list of conditions and the following disclaimer in the documentation
           and/or other materials provided with the distribution.

        3. Neither the name of the copyright holder nor the names of its
           contributors may be used to endorse or promote products derived from
           this software without specific prior written permission.

        THIS SOFTWARE IS PROVIDED BY THE COPYRIGHT HOLDERS AND CONTRIBUTORS "AS IS"
        AND ANY EXPRESS OR IMPLIED WARRANTIES, INCLUDING, BUT NOT LIMITED TO, THE
        IMPLIED WARRANTIES OF MERCHANTABILITY AND FITNESS FOR A PARTICULAR PURPOSE ARE
        DISCLAIMED. IN NO EVENT SHALL THE COPYRIGHT HOLDER OR CONTRIBUTORS BE LIABLE
        FOR ANY DIRECT, INDIRECT, INCIDENTAL, SPECIAL, EXEMPLARY, OR CONSEQUENTIAL
        DAMAGES (INCLUDING, BUT NOT LIMITED TO, PROCUREMENT OF SUBSTITUTE GOODS OR
        SERVICES; LOSS OF USE, DATA, OR PROFITS; OR BUSINESS INTERRUPTION) HOWEVER
        CAUSED AND ON ANY THEORY OF LIABILITY, WHETHER IN CONTRACT, STRICT LIABILITY,
        OR TORT (INCLUDING NEGLIGENCE OR OTHERWISE) ARISING IN ANY WAY OUT OF THE USE
        OF THIS SOFTWARE, EVEN IF ADVISED OF THE POSSIBILITY OF SUCH DAMAGE.
        """;

    private const string PostgreSql = """
        Permission to use, copy, modify, and distribute this software and its
        documentation for any purpose, without fee, and without a written agreement
        is hereby granted, provided that the above copyright notice and this
        paragraph and the following two paragraphs appear in all copies.

        IN NO EVENT SHALL THE COPYRIGHT HOLDERS BE LIABLE TO ANY PARTY FOR DIRECT,
        INDIRECT, SPECIAL, INCIDENTAL, OR CONSEQUENTIAL DAMAGES, INCLUDING LOST
        PROFITS, ARISING OUT OF THE USE OF THIS SOFTWARE AND ITS DOCUMENTATION, EVEN
        IF THE COPYRIGHT HOLDERS HAVE BEEN ADVISED OF THE POSSIBILITY OF SUCH DAMAGE.

        THE COPYRIGHT HOLDERS SPECIFICALLY DISCLAIM ANY WARRANTIES, INCLUDING,
        BUT NOT LIMITED TO, THE IMPLIED WARRANTIES OF MERCHANTABILITY AND FITNESS
        FOR A PARTICULAR PURPOSE. THE SOFTWARE PROVIDED HEREUNDER IS ON AN "AS IS"
        BASIS, AND THE COPYRIGHT HOLDERS HAVE NO OBLIGATIONS TO PROVIDE MAINTENANCE,
        SUPPORT, UPDATES, ENHANCEMENTS, OR MODIFICATIONS.
        """;

    private const string Ofl = """
        SIL OPEN FONT LICENSE

        Version 1.1 - 26 February 2007

        PREAMBLE
        The goals of the Open Font License (OFL) are to stimulate worldwide
        development of collaborative font projects, to support the font creation
        efforts of academic and linguistic communities, and to provide a free and
        open framework in which fonts may be shared and improved in partnership
        with others.

        The OFL allows the licensed fonts to be used, studied, modified and
        redistributed freely as long as they are not sold by themselves. The
        fonts, including any derivative works, can be bundled, embedded,
        redistributed and/or sold with any software provided that any reserved
        names are not used by derivative works. The fonts and derivatives,
        however, cannot be released under any other type of license. The
        requirement for fonts to remain under this license does not apply
        to any document created using the fonts or their derivatives.

        DEFINITIONS
        "Font Software" refers to the set of files released by the Copyright
        Holder(s) under this license and clearly marked as such. This may
        include source files, build scripts and documentation.

        "Reserved Font Name" refers to any names specified as such after the
        copyright statement(s).

        "Original Version" refers to the collection of Font Software components as
        distributed by the Copyright Holder(s).

        "Modified Version" refers to any derivative made by adding to, deleting,
        or substituting - in part or in whole - any of the components of the
        Original Version, by changing formats or by porting the Font Software to a
        new environment.

        "Author" refers to any designer, engineer, programmer, technical
        writer or other person who contributed to the Font Software.

        PERMISSION & CONDITIONS
        Permission is hereby granted, free of charge, to any person obtaining
        a copy of the Font Software, to use, study, copy, merge, embed, modify,
        redistribute, and sell modified and unmodified copies of the Font
        Software, subject to the following conditions:

        1) Neither the Font Software nor any of its individual components,
        in Original or Modified Versions, may be sold by itself.

        2) Original or Modified Versions of the Font Software may be bundled,
        redistributed and/or sold with any software, provided that each copy
        contains the above copyright notice and this license. These can be
        included either as stand-alone text files, human-readable headers or
        in the appropriate machine-readable metadata fields within text or
        binary files as long as those fields can be easily viewed by the user.

        3) No Modified Version of the Font Software may use the Reserved Font
        Name(s) unless explicit written permission is granted by the corresponding
        Copyright Holder. This restriction only applies to the primary font name as
        presented to the users.

        4) The name(s) of the Copyright Holder(s) or the Author(s) of the Font
        Software shall not be used to promote, endorse or advertise any
        Modified Version, except to acknowledge the contribution(s) of the
        Copyright Holder(s) and the Author(s) or with their explicit written
        permission.

        5) The Font Software, modified or unmodified, in part or in whole,
        must be distributed entirely under this license, and must not be
        distributed under any other license. The requirement for fonts to
        remain under this license does not apply to any document created
        using the Font Software.

        TERMINATION
        This license becomes null and void if any of the above conditions are
        not met.

        DISCLAIMER
        THE FONT SOFTWARE IS PROVIDED "AS IS", WITHOUT WARRANTY OF ANY KIND,
        EXPRESS OR IMPLIED, INCLUDING BUT NOT LIMITED TO ANY WARRANTIES OF
        MERCHANTABILITY, FITNESS FOR A PARTICULAR PURPOSE AND NONINFRINGEMENT
        OF COPYRIGHT, PATENT, TRADEMARK, OR OTHER RIGHT. IN NO EVENT SHALL THE
        COPYRIGHT HOLDER BE LIABLE FOR ANY CLAIM, DAMAGES OR OTHER LIABILITY,
        INCLUDING ANY GENERAL, SPECIAL, INDIRECT, INCIDENTAL, OR CONSEQUENTIAL
        DAMAGES, WHETHER IN AN ACTION OF CONTRACT, TORT OR OTHERWISE, ARISING
        FROM, OUT OF THE USE OR INABILITY TO USE THE FONT SOFTWARE OR FROM
        OTHER DEALINGS IN THE FONT SOFTWARE.
        """;
}
