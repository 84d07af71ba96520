/*
 * Holds one dialog box. The constructor lays out sub-rectangles for the picture, title and message
 * inside the outer rectangle, and renders the title and message to textures once. Draw then paints
 * those textures over a nine-patch frame on every call. Remove frees the two text textures and
 * then calls the Lua function named by onClose.
 */
using Iso;
using IrrlichtLime;
using IrrlichtLime.Video;
using IrrlichtLime.Core;


namespace MYSPlugin
{
    public class Dialog
    {
        private const int padding = 30;
        private const int titleHeight = 50;
        public Recti position;
        public string message;
        public string title;
        public Texture picture;
        public string onClose;

        Recti imgRect;
        Recti titleRect;
        Recti textRect;

        Texture textTexture;
        Texture titleTexture;

        public Dialog(Recti position, string message, string title, Texture picture, string onClose)
        {
            this.position = position;
            this.message = message;
            this.title = title;
            this.picture = picture;
            this.onClose = onClose;

            // The picture is moved 110 pixels above the padded box, so it sticks out over the
            // frame, and its width equals the picture's width. With the manager's box
            // (50,550)-(974,768), it spans x from 80 and y from 470 to 628.
            imgRect = new Recti(position.UpperLeftCorner.X + padding, position.UpperLeftCorner.Y + padding-110,position.UpperLeftCorner.X + padding + picture.Size.Width,position.LowerRightCorner.Y - padding-110);
            // The title starts one padding to the right of the picture. With a 100-pixel-wide
            // picture it spans x from 210 to 944 and y from 580 to 630.
            titleRect = new Recti(imgRect.LowerRightCorner.X + padding, position.UpperLeftCorner.Y + padding, position.LowerRightCorner.X - padding, position.UpperLeftCorner.Y + padding+titleHeight);
            // The message box is indented two paddings and sits under the title: y from 660 to 738
            // in the example above.
            textRect = new Recti(position.UpperLeftCorner.X + padding+padding, titleRect.LowerRightCorner.Y + padding, position.LowerRightCorner.X - padding, position.LowerRightCorner.Y - padding);

            // The fonts and brushes are disposed right after rendering; the textures they produced
            // live on until Remove.
            using (var font = new System.Drawing.Font("Helvetica", 15))
            using (var brush = new System.Drawing.SolidBrush(System.Drawing.Color.Black))
                textTexture = Utility.RenderText(message, textRect.Width, textRect.Height, font, brush, System.Drawing.StringAlignment.Near);
            using (var font = new System.Drawing.Font("Helvetica", 20, System.Drawing.FontStyle.Bold))
            using (var brush = new System.Drawing.SolidBrush(System.Drawing.Color.DarkRed))
                titleTexture = Utility.RenderText(title, titleRect.Width, titleRect.Height, font, brush, System.Drawing.StringAlignment.Near);
        }

        public virtual void Draw()
        {
            Utility.DrawNinePatch(position);
            Engine.device.VideoDriver.Draw2DImage(picture, imgRect, new Recti(0, 0, picture.Size.Width, picture.Size.Height), null, null, true);
            Engine.device.VideoDriver.Draw2DImage(textTexture, textRect, new Recti(0, 0, textTexture.Size.Width, textTexture.Size.Height), null, null, true);
            Engine.device.VideoDriver.Draw2DImage(titleTexture, titleRect, new Recti(0, 0, titleTexture.Size.Width, titleTexture.Size.Height), null, null, true);
        }

        public virtual void Remove()
        {
            Engine.device.VideoDriver.RemoveTexture(textTexture);
            Engine.device.VideoDriver.RemoveTexture(titleTexture);

            // An empty onClose means no callback. The picture texture is not removed here, since
            // it came from the caller.
            if (onClose != "")
                Engine.lua.GetFunction(onClose).Call();
        }
    }
}
